/*
 * Settings screen event with fixed id 9035, carrying no event value or custom dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class NotificationBannerSettingsEventLog : SettingsEventLog
    {
        private const string NotificationBannerSettingsEventId = "9035";

        public NotificationBannerSettingsEventLog() : base(NotificationBannerSettingsEventId)
        {

        }
    }
}
