/*
 * Base for notifications delete mode events; every subclass pairs its own event id with screen id
 * SF_PC_104.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public abstract class NotificationsDeleteModeEventLog : ValnoRiaEventLog
    {
        private const string NotificationsDeleteModeEventScreenId = "SF_PC_104";

        protected NotificationsDeleteModeEventLog(string eventId) : base(eventId, NotificationsDeleteModeEventScreenId)
        {

        }
    }
}
