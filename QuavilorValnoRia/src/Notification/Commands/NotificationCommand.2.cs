/*
 * Builds a NotificationData record from an incoming phone notification and hands it to the
 * notification app service. Run copies the contract fields and applies fallbacks. It writes each
 * image and MMS part with a non-zero hash into the local folder through GetImageFile and
 * GetMMSFile, chooses ghost or silent toast mode, and logs the result. One tick value taken at the
 * start of Run is the suffix of every file name it writes. The static Send goes the other way and
 * pushes a reply message through the flow session.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Version;
using Quavilor.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class NotificationCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public NotificationCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            NotificationDataContract notification = Message.Body.Notification;

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [NotificationCommand] Run");

            LogManager.Instance.WriteMessage("  └ FlowKey: " + notification.FlowKey);
            LogManager.Instance.WriteMessage("  └ Key: " + notification.Key);

            NotificationData data = new NotificationData();
            // Every file this call writes shares this suffix. With icon hash 42 and large icon
            // hash 7 at now = T, the files are noti_42_T.png and noti_7_T.png.
            long now = DateTime.Now.Ticks;

            data.NotiCategory = (NotificationCategory)notification.Type;
            data.Count = notification.Count;
            data.IsVisible = false;
            data.PackageName = notification.PackageName;
            data.AppDisplayName = notification.ApplicationName;
            // A tick count above DateTime.MaxValue.Ticks cannot form a DateTime, so it is replaced
            // with the current local time.
            data.Ticks = notification.Ticks > DateTime.MaxValue.Ticks ? DateTime.Now.Ticks : notification.Ticks;
            // The title falls back to the app name. Sender falls back to an empty string, so the
            // record never holds a null sender.
            data.Title = !string.IsNullOrEmpty(notification.Title) ? notification.Title : notification.ApplicationName;
            data.Content = notification.Text;
            data.Sender = !string.IsNullOrEmpty(notification.Sender) ? notification.Sender : "";
            data.IsReplyEnable = notification.IsReplyEnable;

            // Key, Group, Tag and FlowKey are set only when a key arrives; otherwise they keep
            // their NotificationData defaults.
            if (!string.IsNullOrEmpty(notification.Key))
            {
                data.Key = notification.Key;

                // Group is the last '|' segment of the key. A key "a|b|10" gives Group "10", and a
                // key with no '|' gives the whole key.
                string[] array = data.Key.Split(new char[] { '|' });
                data.Group = array.Last();
                data.Tag = FlowKeyManager.Instance.GetTag(notification.FlowKey);
                data.FlowKey = notification.FlowKey;
                NotificationDataManager.Instance.SetReplyEnableIfNullKey(notification.PackageName, notification.Key, notification.IsReplyEnable);
            }

            data.SmallIconBGColor = notification.NotificationColor;
            data.IsChat = notification.IsChat;
            data.PhoneNumber = notification.PhoneNumber;
            data.MsgId = notification.MsgId;

            // When the phone sends no usable app name (empty or "none"), one known package gets a
            // fixed display name. Other packages keep the empty or "none" value.
            if (string.IsNullOrEmpty(data.AppDisplayName) || data.AppDisplayName == "none")
            {
                if (data.PackageName == "com.sds.mms.ui")
                {
                    data.AppDisplayName = "Knox Portal";
                }
            }

            // A hash code of zero means that image is absent. A non-zero hash yields a file name
            // even when the base64 string is empty, because GetImageFile then copies a cached
            // file.
            if (notification.IconHashCode != 0)
            {
                data.IconPath = GetImageFile(notification.Icon, notification.IconHashCode, now);
            }

            if (notification.AttachImageHashCode != 0)
            {
                data.ImagePath = GetImageFile(notification.AttachImage, notification.AttachImageHashCode, now);
            }

            if (notification.LargeIconHashCode != 0)
            {
                data.ProfileImagePath = GetImageFile(notification.LargeIcon, notification.LargeIconHashCode, now);
            }

            if (notification.SmallIconHashCode != 0)
            {
                string smallIconPath = GetImageFile(notification.SmallIcon, notification.SmallIconHashCode, now);
                data.SmallIconPath = smallIconPath;

                // Reuses the small icon as the main icon when no Icon image was given. This check
                // relies on IconPath already being set above.
                if (string.IsNullOrEmpty(data.IconPath))
                {
                    data.IconPath = smallIconPath;
                }
            }

            // With both a profile image and a small icon, a combined image is written beside the
            // small icon. The name is cut at the first dot, so noti_42_T.png becomes
            // noti_42_T_m.png.
            if (!string.IsNullOrEmpty(data.ProfileImagePath) && !string.IsNullOrEmpty(data.SmallIconPath))
            {
                data.ProfileImageWithIconPath = data.SmallIconPath.Substring(0, data.SmallIconPath.IndexOf(".")) + "_m.png";
                ImageUtility.CombineProfileAndIcon(FlowFolders.LocalFolder, data.SmallIconPath, data.ProfileImagePath, data.ProfileImageWithIconPath, data.SmallIconBGColor);
            }

            data.IsMMS = notification.IsMMS;
            data.IsSuccessGettingMessage = notification.IsSuccessGettingMessage;

            // MMS parts are processed only when IsMMS is set and MMSContents is non-null;
            // otherwise SerializedMMSDataList stays unset.
            if (data.IsMMS)
            {
                if (notification.MMSContents != null)
                {
                    List<MMSData> mmsDataList = new List<MMSData>();

                    foreach (var content in notification.MMSContents)
                    {
                        MMSData mmsData = new MMSData();
                        string contentFileName = "";
                        // Lowercasing makes the type checks below case-insensitive; "Image/JPEG"
                        // still counts as an image.
                        string contentType = content.Type.ToLower();

                        LogManager.Instance.Write(" [NotificationCommand] MMS Type : " + contentType);

                        // Image, video and audio match by prefix, and the remaining text types
                        // match exactly. text/plain is the only type kept inline instead of
                        // written to a file, and any unmatched type becomes Application.
                        if (contentType.StartsWith("image/"))
                        {
                            mmsData.Type = (int)MMSType.Image;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }
                        else if (contentType.StartsWith("video/"))
                        {
                            mmsData.Type = (int)MMSType.Video;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }
                        else if (contentType.StartsWith("audio/"))
                        {
                            mmsData.Type = (int)MMSType.Audio;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }
                        else if (contentType == "text/x-vcard")
                        {
                            mmsData.Type = (int)MMSType.VCard;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }
                        else if (contentType == "text/x-vcalendar" || contentType == "text/x-vtodo")
                        {
                            mmsData.Type = (int)MMSType.VCalendar;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }
                        else if (contentType == "text/plain")
                        {
                            mmsData.Type = (int)MMSType.Text;
                            mmsData.Text = content.String;
                        }
                        else
                        {
                            mmsData.Type = (int)MMSType.Application;
                            contentFileName = GetMMSFile(content.FileName, content.String, content.HashCode, contentType, now);
                        }

                        // DisplayFileName keeps the name sent by the phone, and FileName is the
                        // saved local name. For text/plain parts, FileName stays empty.
                        mmsData.DisplayFileName = content.FileName;
                        mmsData.FileName = contentFileName;

                        mmsDataList.Add(mmsData);
                    }

                    // The part list is stored on the record as a JSON string.
                    data.SerializedMMSDataList = JsonDataSerializer.Serialize<List<MMSData>>(mmsDataList);
                }
            }

            // Alarm support needs replies enabled and a phone notification version of 12 or
            // higher; without both, IsAlarmOff stays false.
            if (notification.IsReplyEnable && VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(12))
            {
                data.NotificationAlarmSupport = true;
                data.IsAlarmOff = notification.IsAlarmOff;
            }

            // Do-not-disturb mode or an alarm turned off makes every toast a ghost toast, whatever
            // the sound and vibrate flags say.
            if ((!notification.HasSound && !notification.HasVibrate) || NotificationLocalSettings.DoNotDisturbMode || data.IsAlarmOff)
            {
                data.IsGhostToast = true;
            }
            else if (!notification.HasSound && notification.HasVibrate)
            {
                data.IsSlientToast = true;
            }

            LogManager.Instance.Write(" ** BODY(Notification):");
            // Logs every public property of the record whose value is non-null.
            foreach (PropertyInfo propertyInfo in data.GetType().GetProperties())
            {
                object obj = propertyInfo.GetValue(data, null);
                if (obj != null)
                {
                    LogManager.Instance.Write($"   └ {propertyInfo.Name} - {obj}");
                }
            }

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            // The finished record goes to the app service only after all files are written and the
            // record is logged.
            await AppServiceManager.RunNotificationService(data);
        }

        /// <summary>
        /// Sends a reply for the notification identified by package, key and tag back to the phone.
        /// The ticks value is logged first.
        /// </summary>
        public static async Task Send(string packageName, string key, string text, string phoneNumber, string msgId, string tag, long ticks)
        {
            LogManager.Instance.WriteMessage("[NotificationCommand] Send");
            LogManager.Instance.WriteMessage("  └ Ticks: " + ticks);

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToReplyJsonString(packageName, key, text, phoneNumber, msgId, null, tag, ticks));
        }

        /// <summary>
        /// Decodes base64 image data and saves it as a PNG. With no data, it copies the first local
        /// file whose name contains the hash instead. The name is returned even when nothing was
        /// written or copied, and Convert.FromBase64String throws FormatException on malformed
        /// input.
        /// </summary>
        private string GetImageFile(string imageString, int imageHashCode, long ticks)
        {
            string fileName = string.Format("noti_{0}_{1}.png", imageHashCode, ticks);

            if (!string.IsNullOrEmpty(imageString))
            {
                byte[] imageData = Convert.FromBase64String(imageString);

                ImageUtility.SaveImageFile(imageData, FlowFolders.LocalFolder + "\\" + fileName);
            }
            else
            {
                List<string> filePaths = FileManager.GetFilesContainKeyword(FlowFolders.LocalFolder, imageHashCode.ToString());

                if (filePaths?.Count > 0)
                {
                    FileManager.CopyFile(filePaths.FirstOrDefault(), FlowFolders.LocalFolder + "\\" + fileName);
                }
            }

            return fileName;
        }

        /// <summary>
        /// The extension comes from the text after the last dot, so "clip.tar.gz" gives "gz". A
        /// name without a dot falls back to the MIME subtype ("image/jpeg" gives "jpeg"), then to
        /// vcf, ics or txt.
        /// </summary>
        private string GetMMSFile(string fileName, string fileString, int fileHashCode, string type, long ticks)
        {
            string extension = string.Empty;
            string[] fileNameStrings = fileName.Split(new char[] { '.' });

            if (fileNameStrings.Length > 1)
            {
                extension = fileNameStrings.Last();
            }
            else if (type.StartsWith("image/") || type.StartsWith("video/") || type.StartsWith("audio/"))
            {
                extension = type.Split(new char[] { '/' }).Last();
            }
            else if (type == "text/x-vcard")
            {
                extension = "vcf";
            }
            else if (type == "text/x-vcalendar" || type == "text/x-vtodo")
            {
                extension = "ics";
            }
            else
            {
                extension = "txt";
            }

            // The extension comes from phone-supplied text, so characters not allowed in file
            // names are removed before it becomes part of a path.
            extension = RemoveInvalidFileNameChars(extension);

            string saveFileName = string.Format("noti_{0}_{1}.{2}", fileHashCode, ticks, extension);

            if (!string.IsNullOrEmpty(fileString))
            {
                byte[] fileData = Convert.FromBase64String(fileString);

                // The decoded bytes are written exactly as received, with no image processing,
                // since the part may be any media type.
                File.WriteAllBytes(Path.Combine(FlowFolders.LocalFolder, saveFileName), fileData);
            }
            else
            {
                List<string> filePaths = FileManager.GetFilesContainKeyword(FlowFolders.LocalFolder, fileHashCode.ToString());

                if (filePaths?.Count > 0)
                {
                    FileManager.CopyFile(filePaths.FirstOrDefault(), FlowFolders.LocalFolder + "\\" + saveFileName);
                }
            }

            return saveFileName;
        }

        /// <summary>
        /// Keeps only characters absent from Path.GetInvalidFileNameChars; "pn?g" becomes "png" on
        /// Windows.
        /// </summary>
        private static string RemoveInvalidFileNameChars(string value)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            return new string(value.Where(c => Array.IndexOf(invalidChars, c) < 0).ToArray());
        }
    }
}
