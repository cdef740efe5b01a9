/*
 * Lists kinds of socket server; an unset value defaults to None, which is zero.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum SocketServerType
    {
        None = 0,
        FileShare,
        FileShareConnectionCheck,
        Clipboard
    }
}
