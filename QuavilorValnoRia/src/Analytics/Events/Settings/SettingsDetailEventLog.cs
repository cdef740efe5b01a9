/*
 * Base for settings detail events; subclasses pass an event id, and the screen id is SF_PC_110.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public abstract class SettingsDetailEventLog : ValnoRiaEventLog
    {
        private const string SettingsDetailEventScreenId = "SF_PC_110";

        protected SettingsDetailEventLog(string eventId) : base(eventId, SettingsDetailEventScreenId)
        {

        }
    }
}
