/*
 * Base for settings choice menu events; each subclass's event id is paired with screen id
 * SF_PC_109.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public abstract class SettingsChoiceMenuEventLog : ValnoRiaEventLog
    {
        private const string SettingsChoiceMenuEventScreenId = "SF_PC_109";

        protected SettingsChoiceMenuEventLog(string eventId) : base(eventId, SettingsChoiceMenuEventScreenId)
        {

        }
    }
}
