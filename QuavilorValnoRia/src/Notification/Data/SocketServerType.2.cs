/*
 * Names socket server kinds, with None as the zero default.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum SocketServerType
    {
        None,
        FileShare,
        FileShareConnectionCheck,
        Clipboard,
    }
}
