/*
 * Wraps a UrlTransferMsg so it can be shown as a toast and kept across runs. Run builds toast XML
 * from the message title and body, using an HTTP URL found in the body as the launch argument, and
 * shows it under the message's group and tag. SaveDataToStorage writes title and body through
 * JsonDataSerializer to a local file named from the message ID. With the ID-only constructor, a
 * later instance can find that file: LoadDataFromStorage reads it back into Title and Body and
 * then deletes it.
 */
using Quavilor.Data.Json;
using Quavilor.Data.RegularExpression;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Toast;
using Quavilor.Toast;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Notifications;
using static Quavilor.Toast.ToastImage;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class UrlTransferMsgEx
    {
        private UrlTransferMsg _data;
        /// <summary>
        /// SetData stamps _id with the current UTC ticks, and the ID-only constructor leaves it at
        /// 0.
        /// </summary>
        private long _id;
        public UrlTransferMsg Data { get { return _data; } }

        public UrlTransferMsgEx(UrlTransferMsg data)
        {
            SetData(data);
        }

        public UrlTransferMsgEx(ValueSet input)
        {
            SetData(new UrlTransferMsg(input));
        }

        /// <summary>
        /// Only ID is set here, and long.Parse throws on null or non-numeric input.
        /// </summary>
        public UrlTransferMsgEx(string id)
        {
            _data = new UrlTransferMsg();
            _data.ID = long.Parse(id);
        }

        private void SetData(UrlTransferMsg data)
        {
            _data = data;
            _id = DateTime.UtcNow.Ticks;
        }

        public void Run()
        {
            ShowToastNotification.ShowToast(BuildToastXml(), this.Data.Group,
                this.Data.Tag);
        }

        public String BuildToastXml()
        {
            var resourceLoader = ResourceLoader.GetForViewIndependentUse();

            String httpUrl = UrlExpression.GetHttpUrl(_data.Body, true);
            ToastData data = new ToastData
            {
                Duration = DurationOption.ShortDuration,
                LaunchType = ActivationTypeOption.Activate,
                LaunchArgs = httpUrl,
                TitleText = _data.Title,
                BodyStrings = { _data.Body }
            };

            var image = new ToastImage();
            image.Placement = PlacementOption.AppLogoOverride;

            if (!_data.IconPath.Contains("Assets"))
            {
                image.Source = "ms-appdata:///local/" + _data.IconPath;
            }
            else
            {
                image.Source = _data.IconPath;
            }
            data.Images.Add(image);

            return data.GetToastXmlString();
        }

        public async Task SaveDataToStorage()
        {
            LogManager.Instance.Write("", "SaveDataToStorage");

            UrlTransferInfo metaInfo = new UrlTransferInfo();
            metaInfo.Title = this.Data.Title;
            metaInfo.Body = this.Data.Body;
            metaInfo.ProtocolVersion = 11;

            string metaSerializedForStore = JsonDataSerializer.Serialize(metaInfo);

            // CreateFileAsync without a collision option fails if the file already exists, so an
            // ID can be saved again only after its file is loaded and deleted.
            var newFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(string.Format("UrlTransfer_{0}.txt", this._data.ID));
            using (var writer = await newFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                var bytes = Encoding.UTF8.GetBytes(metaSerializedForStore);
                await writer.WriteAsync(bytes.AsBuffer());
                await writer.FlushAsync();
            }
        }

        public async Task<bool> LoadDataFromStorage()
        {
            try
            {
                StorageFile wFile = await ApplicationData.Current.LocalFolder.GetFileAsync(string.Format("UrlTransfer_{0}.txt", this._data.ID));
                using (var wStream = await wFile.OpenAsync(FileAccessMode.ReadWrite))
                {
                    Windows.Storage.Streams.IBuffer buffer = new Windows.Storage.Streams.Buffer((uint)wStream.Size);
                    IBuffer resultBuffer = await wStream.ReadAsync(buffer, (uint)wStream.Size, InputStreamOptions.None);
                    var bytes = buffer.ToArray();
                    UrlTransferInfo metaInfo = JsonDataSerializer.Deserialize<UrlTransferInfo>(Encoding.UTF8.GetString(bytes));
                    this._data.Title = metaInfo.Title;
                    this._data.Body = metaInfo.Body;
                }

                // Deleting after the read makes the data one-shot, so a second load for the same
                // ID returns false.
                await wFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged and give false. If only the delete fails, Title and Body are
                // already updated.
                LogManager.Instance.Write("Exception : " + e.Message, "LoadDataFromStorage");
            }

            return false;
        }
    }
}
