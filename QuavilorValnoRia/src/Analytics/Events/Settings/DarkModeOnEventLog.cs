/*
 * Settings choice menu event with fixed id 9043 and no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class DarkModeOnEventLog : SettingsChoiceMenuEventLog
    {
        private const string DarkModeOnEventId = "9043";

        public DarkModeOnEventLog() : base(DarkModeOnEventId)
        {

        }
    }
}
