/*
 * Notifications screen event with fixed id 9018 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public class NotificationItemEventLog : NotificationsEventLog
    {
        private const string NotificationItemEventId = "9018";

        public NotificationItemEventLog() : base(NotificationItemEventId)
        {

        }
    }
}
