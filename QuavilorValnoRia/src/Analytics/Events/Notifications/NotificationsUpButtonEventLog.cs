/*
 * Notifications screen event with fixed id 9017 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public class NotificationsUpButtonEventLog : NotificationsEventLog
    {
        private const string NotificationsUpButtonEventId = "9017";

        public NotificationsUpButtonEventLog() : base(NotificationsUpButtonEventId)
        {

        }
    }
}
