/*
 * Settings choice menu event with fixed id 9044 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class DarkModeOffEventLog : SettingsChoiceMenuEventLog
    {
        private const string DarkModeOffEventId = "9044";

        public DarkModeOffEventLog() : base(DarkModeOffEventId)
        {

        }
    }
}
