/*
 * Settings screen event with fixed id 9032 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesEventLog : SettingsEventLog
    {
        private const string ManageDevicesEventId = "9032";

        public ManageDevicesEventLog() : base(ManageDevicesEventId)
        {

        }
    }
}
