/*
 * Lists clipboard socket states; None is 0 and Idle, last, is 5.
 */
namespace Quavilor.ValnoRia.Notification.Connection
{
    public enum ClipboardSocketStatus
    {
        None,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        Idle,
    }
}
