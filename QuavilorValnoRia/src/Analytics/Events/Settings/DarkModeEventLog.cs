/*
 * Settings screen event with fixed id 9036 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class DarkModeEventLog : SettingsEventLog
    {
        private const string DarkModeEventId = "9036";

        public DarkModeEventLog() : base(DarkModeEventId)
        {

        }
    }
}
