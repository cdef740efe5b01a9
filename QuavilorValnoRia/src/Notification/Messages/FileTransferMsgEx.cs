/*
 * Wraps a FileTransferMsg and turns it into either a toast or a saved record. Run shows a toast
 * when the message reports any succeeded or failed file; otherwise it writes the transfer details
 * as UTF-8 JSON to a per-ID file in the app's local folder. LoadDataFromStorage reads that same
 * file back into the wrapped message, keyed by ID, and then deletes it, so a saved record can be
 * loaded once. The string constructor builds a message holding only an ID, which is enough to find
 * the saved file.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.Toast;

using LogManager = Quavilor.Foundation.Diagnostics.LogManager;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class FileTransferMsgEx
    {
        /// <summary>
        /// Every member reads or writes this message, and it is assigned only during construction,
        /// so the wrapper keeps the same message object for its whole lifetime.
        /// </summary>
        private FileTransferMsg _data = null;

        public FileTransferMsg Data {
            get { return _data; }
        }

        public FileTransferMsgEx(ValueSet input)
        {
            LoadData(new FileTransferMsg(input));
        }

        public FileTransferMsgEx(FileTransferMsg data)
        {
            LoadData(data);
        }

        private void LoadData(FileTransferMsg data)
        {      
            _data = data;
        }

        /// <summary>
        /// long.Parse throws if id is null, not a number or out of range. All other fields keep
        /// their FileTransferMsg defaults until LoadDataFromStorage fills them.
        /// </summary>
        public FileTransferMsgEx(String id)
        {
            _data = new FileTransferMsg();
            _data.ID = long.Parse(id);
        }

        /// <summary>
        /// Copies the transfer fields into a FileTransferInfo, serializes it to JSON and writes it
        /// to FileTransfer_&lt;ID&gt;.txt. Optional arrays go through ?. so a null array stays
        /// null, while FileNames and FileSizes are converted without a null check and must be set.
        /// SucceedCount, FailedCount and ID are not written, and the ID is kept only in the file
        /// name.
        /// </summary>
        public async Task SaveDataToStorage()
        {
            LogManager.Instance.Write("");

            FileTransferInfo fileTransferInfo = new FileTransferInfo();
            fileTransferInfo.UniqueIds = _data.UniqueIds?.ToList();
            fileTransferInfo.CreatedTicks = _data.CreatedTicks;
            fileTransferInfo.FileNames = _data.FileNames.ToList();
            fileTransferInfo.FileSizes = _data.FileSizes.ToList();
            fileTransferInfo.FileGuids = _data.FileGuids?.ToList();
            fileTransferInfo.FolderGuids = _data.FolderGuids?.ToList();
            fileTransferInfo.FileTokens = _data.FileTokens?.ToList();
            fileTransferInfo.RelativeFilePaths = _data.RelativeFilePaths?.ToList();
            fileTransferInfo.DropFolderPaths = _data.DropFolderPaths?.ToList();
            fileTransferInfo.IsSending = _data.IsSending;
            fileTransferInfo.DropPoint = _data.DropPoint;
            // Written as a constant rather than copied from the message.
            fileTransferInfo.ProtocolVersion = 11;
            fileTransferInfo.IsOnlyForUIUpdate = _data.IsOnlyForUIUpdate;
            fileTransferInfo.AddItemByForce = _data.AddItemByForce;

            String JsonDataString = JsonDataSerializer.Serialize<FileTransferInfo>(fileTransferInfo);

            // CreateFileAsync with only a name fails if the file already exists, so saving twice
            // for the same ID throws instead of overwriting.
            StorageFile targetFile = await ApplicationData.Current.LocalFolder.CreateFileAsync("FileTransfer_" + _data.ID.ToString() + ".txt");
            IRandomAccessStream stream = await targetFile.OpenAsync(FileAccessMode.ReadWrite);

            // Disposing the stream at the end of the block closes the file after the flush.
            using (stream)
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(JsonDataString);
                await stream.WriteAsync(bodyBytes.AsBuffer());
                await stream.FlushAsync();
            }
        }

        /// <summary>
        /// Returns true only when the file was found, parsed, copied into _data and deleted. Any
        /// exception on the way, such as a missing file or unreadable JSON, is logged and gives
        /// false. Because a successful read deletes the file, a second call for the same ID returns
        /// false. Counts and ID are not restored, since SaveDataToStorage never stored them.
        /// </summary>
        public async Task<Boolean> LoadDataFromStorage()
        {            
            Boolean isSucceed = false;

            try
            {
                StorageFile targetFile = await ApplicationData.Current.LocalFolder.GetFileAsync("FileTransfer_" + _data.ID.ToString() + ".txt");
                IRandomAccessStream stream = await targetFile.OpenAsync(FileAccessMode.ReadWrite);

                using (stream)
                {
                    // The whole file is read at once: a buffer of stream.Size bytes is filled by a
                    // single ReadAsync.
                    var buffer = new Windows.Storage.Streams.Buffer((uint)stream.Size);

                    await stream.ReadAsync(buffer, (uint)stream.Size, InputStreamOptions.None);
                    var bytes = buffer.ToArray();

                    FileTransferInfo fileTransferInfo = JsonDataSerializer.Deserialize<FileTransferInfo>(Encoding.UTF8.GetString(bytes));

                    _data.UniqueIds = fileTransferInfo.UniqueIds?.ToArray();
                    _data.CreatedTicks = fileTransferInfo.CreatedTicks;
                    _data.FileNames = fileTransferInfo.FileNames.ToArray();
                    _data.FileSizes = fileTransferInfo.FileSizes.ToArray();
                    _data.FileGuids = fileTransferInfo.FileGuids?.ToArray();
                    _data.FolderGuids = fileTransferInfo.FolderGuids?.ToArray();
                    _data.FileTokens = fileTransferInfo.FileTokens?.ToArray();
                    _data.RelativeFilePaths = fileTransferInfo.RelativeFilePaths?.ToArray();
                    _data.DropFolderPaths = fileTransferInfo.DropFolderPaths?.ToArray();
                    _data.DropPoint = fileTransferInfo.DropPoint;
                    _data.IsSending = fileTransferInfo.IsSending;
                    _data.IsOnlyForUIUpdate = fileTransferInfo.IsOnlyForUIUpdate;
                    _data.AddItemByForce = fileTransferInfo.AddItemByForce;
                }

                // Deletion runs after the using block has closed the stream, and PermanentDelete
                // skips the recycle bin.
                await targetFile.DeleteAsync(StorageDeleteOption.PermanentDelete);

                isSucceed = true;
            }
            catch(Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }

            return isSucceed;
        }

        /// <summary>
        /// Joins the names with commas and no spaces: ["a.txt", "b.png"] gives "a.txt,b.png", and
        /// an empty array gives "". The count check puts a separator before every name but the
        /// first.
        /// </summary>
        public string GetFileNamesString()
        {
            string FileNames = "";
            int count = 0;
            foreach (string fileName in Data.FileNames)
            {
                if (count > 0) FileNames += ",";
                FileNames += fileName;
                count++;
            }

            return FileNames;
        }

        /// <summary>
        /// Picks a title and a detail line from the direction (IsSending) and the counts. Successes
        /// take precedence, so failures are described only when SucceedCount is 0. When neither
        /// count is above 0, both texts stay empty. Every detail line names the first file, so
        /// FileNames needs at least one entry whenever a count is positive.
        /// </summary>
        public String BuildToastXml()
        {            
            var _loader = ResourceLoader.GetForViewIndependentUse();
            int totalCount = _data.SucceedCount;
            int failedCount = _data.FailedCount;
            String toastMessage = string.Empty;
            String toastDetail = string.Empty;

            if (_data.IsSending)
            {
                if (totalCount > 0)
                {
                    if (totalCount == 1)
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILE_SENT");
                        toastDetail = _data.FileNames[0];
                    }
                    else
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILES_SENT");
                        // For several files the detail gets the first name and the number of other
                        // files: 3 files with first name a.txt pass ("a.txt", 2) to the resource
                        // format string.
                        toastDetail = string.Format(_loader.GetString("VALNORIA_FILES_FAILED_DETAIL"), _data.FileNames[0], (totalCount - 1));
                    }
                }
                else if (failedCount > 0)
                {
                    if (failedCount == 1)
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILE_SENDING_FAILED");
                        toastDetail = _data.FileNames[0];
                    }
                    else
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILES_SENDING_FAILED");
                        toastDetail = string.Format(_loader.GetString("VALNORIA_FILES_FAILED_DETAIL"), _data.FileNames[0], (failedCount - 1));
                    }
                }
            }
            else
            {
                if (totalCount > 0)
                {
                    if (totalCount == 1)
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILE_RECEIVED");
                        toastDetail = _data.FileNames[0];
                    }
                    else
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILES_RECEIVED");
                        toastDetail = string.Format(_loader.GetString("VALNORIA_FILES_FAILED_DETAIL"), _data.FileNames[0], (totalCount - 1));
                    }
                }
                else if (failedCount > 0)
                {
                    if (failedCount == 1)
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILE_RECEIVING_FAILED");
                        toastDetail = _data.FileNames[0];
                    }
                    else
                    {
                        toastMessage = _loader.GetString("VALNORIA_FILES_RECEIVING_FAILED");
                        toastDetail = string.Format(_loader.GetString("VALNORIA_FILES_FAILED_DETAIL"), _data.FileNames[0], (failedCount - 1));
                    }
                }
            }

            // The launch arguments pack the category, the group and the message ID into one
            // semicolon-separated string. The ID is used as both Tag and ID.
            Quavilor.Toast.ToastData ToastData = new Quavilor.Toast.ToastData()
            {
                Duration = Quavilor.Toast.DurationOption.Short,
                LaunchType = Quavilor.Toast.ActivationTypeOption.Foreground,
                LaunchArgs = string.Format("Category=FileTransfer;Group={0};Tag={1};ID={2}",
                             Quavilor.ValnoRia.Notification.Data.NotificationData.SharedContentsGroupName,
                             _data.ID,
                             _data.ID),
                TitleText = toastMessage,
                BodyStrings = { toastDetail }
            };

            Quavilor.Toast.ToastImage ToastImage = new Quavilor.Toast.ToastImage()
            {
                Placement = Quavilor.Toast.ToastImage.PlacementOption.AppLogoOverride,
                Source = Quavilor.ValnoRia.Notification.Data.NotificationData.SharedContentsToastIconPath
            };
            ToastData.Images.Add(ToastImage);

            return ToastData.GetToastXmlString();
        }

        public async Task Run()
        {
            if (this.Data.SucceedCount > 0 || this.Data.FailedCount > 0)
            {
                // The toast tag is the ID divided by 1000 with integer division. For example, ID
                // 1234567 gives the tag "1234".
                Quavilor.ValnoRia.Notification.Toast.ShowToastNotification.ShowToast(this.BuildToastXml(), Quavilor.ValnoRia.Notification.Data.NotificationData.SharedContentsGroupName, (this.Data.ID / 1000).ToString());
            }
            else
            {
                // With no counts to report, the message is saved instead, so LoadDataFromStorage
                // can read it back later under the same ID.
                await this.SaveDataToStorage();
            }
        }
    }
}
