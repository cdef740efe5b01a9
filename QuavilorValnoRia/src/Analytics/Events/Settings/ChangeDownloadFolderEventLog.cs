/*
 * Settings screen event with fixed id 9031; it sets no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ChangeDownloadFolderEventLog : SettingsEventLog
    {
        private const string ChangeDownloadFolderEventId = "9031";

        public ChangeDownloadFolderEventLog() : base(ChangeDownloadFolderEventId)
        {

        }
    }
}
