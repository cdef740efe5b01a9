/*
 * Base for settings screen events, pairing each subclass's event id with screen id SF_PC_108.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public abstract class SettingsEventLog : ValnoRiaEventLog
    {
        private const string SettingsEventScreenId = "SF_PC_108";

        protected SettingsEventLog(string eventId) : base(eventId, SettingsEventScreenId)
        {

        }
    }
}
