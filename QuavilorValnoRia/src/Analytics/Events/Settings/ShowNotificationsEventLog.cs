/*
 * Settings screen event with fixed id 9034 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ShowNotificationsEventLog : SettingsEventLog
    {
        private const string ShowNotificationsEventId = "9034";

        public ShowNotificationsEventLog() : base(ShowNotificationsEventId)
        {

        }
    }
}
