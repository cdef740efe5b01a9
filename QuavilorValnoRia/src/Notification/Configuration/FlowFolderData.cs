/*
 * Bundles a storage folder with a token string and an integer error code.
 */
using Windows.Storage;

namespace Quavilor.ValnoRia.Notification.Configuration
{
    public class FlowFolderData
    {
        public StorageFolder Folder { get; set; }
        public string Token { get; set; }
        public int ErrorCode { get; set; }
    }
}
