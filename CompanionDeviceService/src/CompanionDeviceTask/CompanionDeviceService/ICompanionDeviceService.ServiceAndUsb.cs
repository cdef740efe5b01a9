namespace CompanionDeviceTask.CompanionDeviceService
{
    /// <summary>
    /// Service operations exposed to the app side; the port arguments are TCP server ports on the
    /// USB link.
    /// </summary>
    public partial interface ICompanionDeviceService
    {
        void StartService();
        void StopService();
        bool IsSessionLocked();
        void ReconnectWiFi();
        bool IsUsbDriverInstalled();
        void InstallUsbDriver();
        bool OpenUsb();
        void CloseUsb();
        void OpenUsbConnection(int port);
        void CloseUsbConnection(int port);
        void OpenUsbDevice(string deviceName);
        string GetOpenedUsbPath();
    }
}
