/*
 * Base for manage devices events; each subclass's event id is paired with screen id SF_PC_111.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public abstract class SettingsManageDevicesEventLog : ValnoRiaEventLog
    {
        private const string SettingsManageDevicesEventScreenId = "SF_PC_111";

        protected SettingsManageDevicesEventLog(string eventId) : base(eventId, SettingsManageDevicesEventScreenId)
        {

        }
    }
}
