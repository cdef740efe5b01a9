/*
 * Clipboard event request types; None at 0 is the default.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum ClipboardEventRequestType
    {
        None,
        Register,
        Deregister
    }
}
