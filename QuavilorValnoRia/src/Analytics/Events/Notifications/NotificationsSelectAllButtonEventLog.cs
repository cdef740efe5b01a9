/*
 * Notifications delete mode event with fixed id 9020; it carries no event value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public class NotificationsSelectAllButtonEventLog : NotificationsDeleteModeEventLog
    {
        private const string NotificationsSelectAllButtonEventId = "9020";

        public NotificationsSelectAllButtonEventLog() : base(NotificationsSelectAllButtonEventId)
        {

        }
    }
}
