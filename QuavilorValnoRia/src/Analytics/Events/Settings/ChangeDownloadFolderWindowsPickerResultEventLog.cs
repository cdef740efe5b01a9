/*
 * Settings detail event with fixed id 9048, logged under screen id SF_PC_110 rather than the main
 * settings screen id.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ChangeDownloadFolderWindowsPickerResultEventLog : SettingsDetailEventLog
    {
        private const string ChangeDownloadFolderWindowsPickerResultEventId = "9048";

        public ChangeDownloadFolderWindowsPickerResultEventLog() : base(ChangeDownloadFolderWindowsPickerResultEventId)
        {

        }
    }
}
