/*
 * Notifications delete mode event with fixed id 9019, sent under that mode's screen id SF_PC_104.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public class NotificationsDeleteButtonEventLog : NotificationsDeleteModeEventLog
    {
        private const string NotificationsDeleteButtonEventId = "9019";

        public NotificationsDeleteButtonEventLog() : base(NotificationsDeleteButtonEventId)
        {

        }
    }
}
