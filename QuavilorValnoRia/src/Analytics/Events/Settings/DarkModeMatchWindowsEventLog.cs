/*
 * Settings choice menu event with fixed id 9045, carrying no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class DarkModeMatchWindowsEventLog : SettingsChoiceMenuEventLog
    {
        private const string DarkModeMatchWindowsEventId = "9045";

        public DarkModeMatchWindowsEventLog() : base(DarkModeMatchWindowsEventId)
        {

        }
    }
}
