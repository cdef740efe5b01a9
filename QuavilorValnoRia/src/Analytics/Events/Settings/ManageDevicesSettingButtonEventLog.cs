/*
 * Manage devices screen event with fixed id 9050, carrying no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesSettingButtonEventLog : SettingsManageDevicesEventLog
    {
        private const string ManageDevicesSettingButtonEventId = "9050";

        public ManageDevicesSettingButtonEventLog() : base(ManageDevicesSettingButtonEventId)
        {

        }
    }
}
