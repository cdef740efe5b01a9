/*
 * Clipboard states; Unknown is -1, so None is 0 and the rest count up.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum ClipboardStatus
    {
        Unknown = -1,
        None,
        Connecting,
        Ready,
        Connected,
        Sharing,
        Failed,
        FailedTurnOnWiFiFromPhone,
        Closed,
        ClosedByUser
    }
}
