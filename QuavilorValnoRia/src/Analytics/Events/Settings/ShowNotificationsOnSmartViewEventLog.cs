/*
 * Settings choice menu event with fixed id 9042 and no event value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ShowNotificationsOnSmartViewEventLog : SettingsChoiceMenuEventLog
    {
        private const string ShowNotificationsOnSmartViewEventId = "9042";

        public ShowNotificationsOnSmartViewEventLog() : base(ShowNotificationsOnSmartViewEventId)
        {

        }
    }
}
