/*
 * Wraps a text-transfer message so it can be shown as a toast notification and so its title and
 * body can be stored in a file and read back. Save and load are paired by the message ID:
 * SaveDataToStorage writes TextTransfer_{ID}.txt, and LoadDataFromStorage reads that file into the
 * current message, then deletes it. An instance built from only an ID string can therefore restore
 * the text saved earlier under the same ID.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization.Json;
using Windows.Storage;
using Windows.Storage.Streams;
using Quavilor.ValnoRia.Notification.Messages;
using Windows.ApplicationModel.Resources;
using Quavilor.ValnoRia.Notification.Toast;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class TextTransferMsgEx
    {
        private TextTransferMsg _data;
        private long _id;

        public TextTransferMsg Data
        {
            get { return _data; }
        }
        public TextTransferMsgEx(Windows.Foundation.Collections.ValueSet input)
        {
            SetData(new TextTransferMsg(input));
        }

        public TextTransferMsgEx(TextTransferMsg data)
        {
            SetData(data);
        }

        /// <summary>
        /// Creates an empty message that carries only the parsed ID, for use with
        /// LoadDataFromStorage; long.Parse throws on text that is not a number or does not fit in a
        /// long.
        /// </summary>
        public TextTransferMsgEx(string id)
        {
            _data = new TextTransferMsg();
            _data.ID = long.Parse(id);
        }

        private void SetData(TextTransferMsg data)
        {
            _data = data;
            _id = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Builds the toast XML from the current message and shows it under the message's Group and
        /// Tag.
        /// </summary>
        public void Run()
        {
            ShowToastNotification.ShowToast(BuildToastXml(), this.Data.Group, this.Data.Tag);
        }

        public string BuildToastXml()
        {
            string encodedString = Uri.EscapeDataString(_data.Body);
            ResourceLoader loader = ResourceLoader.GetForViewIndependentUse();

            Quavilor.Toast.ToastData data = new Quavilor.Toast.ToastData();
            data.Duration = Quavilor.Toast.DurationOption.Long;
            data.LaunchType = Quavilor.Toast.ActivationTypeOption.Foreground;
            // Launch arguments are semicolon-separated key=value pairs, for example
            // "Category=TextTransfer;Group=g1;Tag=t1;Id=42" when Group is g1, Tag is t1 and
            // UniqueId is 42.
            data.LaunchArgs = "Category=TextTransfer;" +
                                "Group=" + this._data.Group + ";" +
                                "Tag=" + this._data.Tag + ";" +
                                "Id=" + this._data.UniqueId;
            data.TitleText = string.Format(loader.GetString("VALNORIA_NOTIFICATION_DEFER_TITLE_TEXT"), this._data.Title);
            data.BodyStrings.Add(this._data.Body);

            Quavilor.Toast.ToastImage img = new Quavilor.Toast.ToastImage();
            img.Placement = Quavilor.Toast.ToastImage.PlacementOption.AppLogoOverride;
            if (!this._data.IconPath.Contains("Assets"))
            {
                img.Source = "ms-appdata:///local/" + this._data.IconPath;
            }
            else
            {
                img.Source = this._data.IconPath;
            }
            data.Images.Add(img);

            return data.GetToastXmlString();
        }


        public async Task SaveDataToStorage()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");

            // Only Title and Body are persisted, tagged with protocol version 11; the other
            // message fields are not saved.
            TextTransferInfo json = new TextTransferInfo();
            json.Title = _data.Title;
            json.Body = _data.Body;
            json.ProtocolVersion = 11;
            var jsonContent = Quavilor.Data.Json.JsonDataSerializer.Serialize<TextTransferInfo>(json);

            // CreateFileAsync without a collision option fails if a file with this name already
            // exists, so saving twice under the same ID throws.
            StorageFile sampleFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(string.Format("TextTransfer_{0}.txt", this._data.ID));
            using (IRandomAccessStream textStream = await sampleFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                byte[] array = System.Text.Encoding.UTF8.GetBytes(jsonContent);
                await textStream.WriteAsync(array.AsBuffer());
                await textStream.FlushAsync();
            }
        }


        public async Task<bool> LoadDataFromStorage()
        {
            try
            {
                // A missing file or invalid JSON throws, and the catch below turns that into a
                // false result.
                StorageFile fileInfo = await ApplicationData.Current.LocalFolder.GetFileAsync(string.Format("TextTransfer_{0}.txt", this._data.ID));

                using (IRandomAccessStream stream = await fileInfo.OpenAsync(FileAccessMode.ReadWrite))
                {
                    // The whole file is read in a single call into a buffer sized to the stream
                    // length.
                    Windows.Storage.Streams.Buffer inBuffer = new Windows.Storage.Streams.Buffer((uint)stream.Size);
                    
                    await stream.ReadAsync(inBuffer, (uint)stream.Size, InputStreamOptions.None);
                    byte[] array = inBuffer.ToArray();
                                        
                    TextTransferInfo info = Quavilor.Data.Json.JsonDataSerializer.Deserialize<TextTransferInfo>(System.Text.Encoding.UTF8.GetString(array));
                    this._data.Title = info.Title;
                    this._data.Body = info.Body;
                }

                // The file is removed after a successful read, so each saved text can be loaded
                // only once.
                await fileInfo.DeleteAsync(StorageDeleteOption.PermanentDelete);

                return true;
            }
            catch (Exception e)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Exception : " + e.Message);
            }

            return false;
        }
    }
}
