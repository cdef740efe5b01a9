/*
 * Base for notifications screen events; each subclass's event id is paired with screen id
 * SF_PC_103.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public abstract class NotificationsEventLog : ValnoRiaEventLog
    {
        private const string NotificationsEventScreenId = "SF_PC_103";

        protected NotificationsEventLog(string eventId) : base(eventId, NotificationsEventScreenId)
        {

        }
    }
}
