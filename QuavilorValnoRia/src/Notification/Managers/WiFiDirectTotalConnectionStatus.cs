/*
 * Lists the stages of linking two devices over Wi-Fi Direct and then over its sockets, numbered
 * from zero.
 */
namespace Quavilor.ValnoRia.Notification.Managers
{
    // Summarizes connection status between two devices
    public enum WiFiDirectTotalConnectionStatus
    {
        /// <summary>
        /// Each connecting stage is directly followed by its connected stage, so the connected
        /// values are 1, 3 and 5.
        /// </summary>
        WiFiDirectConnecting = 0,
        WiFiDirectConnected,
        FileTransferSocketConnecting,
        FileTransferSocketConnected,
        MirroringSocketConnecting,
        MirroringSocketConnected
    }
}
