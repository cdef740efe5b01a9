/*
 * Settings choice menu event with fixed id 9041, sent under screen id SF_PC_109 with no event
 * value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ShowNotificationsOnNotificationDashboardEventLog : SettingsChoiceMenuEventLog
    {
        private const string ShowNotificationsOnNotificationDashboardEventId = "9041";

        public ShowNotificationsOnNotificationDashboardEventLog() : base(ShowNotificationsOnNotificationDashboardEventId)
        {

        }
    }
}
