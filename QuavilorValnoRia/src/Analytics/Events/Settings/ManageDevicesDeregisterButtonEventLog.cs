/*
 * Manage devices screen event with fixed id 9052, logged under screen id SF_PC_111 with no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesDeregisterButtonEventLog : SettingsManageDevicesEventLog
    {
        private const string ManageDevicesDeregisterButtonEventId = "9052";

        public ManageDevicesDeregisterButtonEventLog() : base(ManageDevicesDeregisterButtonEventId)
        {

        }
    }
}
