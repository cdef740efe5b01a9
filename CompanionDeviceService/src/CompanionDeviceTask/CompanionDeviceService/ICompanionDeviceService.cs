namespace CompanionDeviceTask.CompanionDeviceService
{
    public partial interface ICompanionDeviceService
    {
        bool IsFirewallAllowed(string packageName);
        void CheckFirewall();

        bool OpenUsb(int target);

        void UnpairBleDevice(string bluetoothDeviceId);
    }
}
