/*
 * Lists kinds of notification data; Unknown is -1, so the zero default reads as None.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum NotificationDataType
    {
        Unknown = -1,
        None = 0,
        FlowHistory = 1,
        Notifications,
    }
}
