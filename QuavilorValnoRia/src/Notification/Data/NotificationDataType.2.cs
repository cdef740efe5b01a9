/*
 * Notification data kinds; Unknown is -1, so None is 0.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum NotificationDataType
    {
        Unknown = -1,
        None,
        FlowHistory,
        Notifications
    }
}
