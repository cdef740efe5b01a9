/*
 * Manage devices screen event with fixed id 9051 and no event value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesRenameButtonEventLog : SettingsManageDevicesEventLog
    {
        private const string ManageDevicesRenameButtonEventId = "9051";

        public ManageDevicesRenameButtonEventLog() : base(ManageDevicesRenameButtonEventId)
        {

        }
    }
}
