namespace CompanionDeviceTask.CompanionDeviceService
{
    public interface ICompanionDeviceService
    {
        void StartService();
        void StopService();

        bool IsUsbDriverInstalled();
        void InstallUsbDriver();
        bool IsFirewallAllowed(string packageName);
        void CheckFirewall();

        bool OpenUsb(int target);
        void CloseUsb();
        void OpenUsbConnection(int port);
        void CloseUsbConnection(int port);
        void OpenUsbDevice(string deviceName);

        string GetOpenedUsbPath();
        void UnpairBleDevice(string bluetoothDeviceId);
    }
}
