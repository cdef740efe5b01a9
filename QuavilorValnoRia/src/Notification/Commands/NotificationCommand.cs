/*
 * Turns an incoming phone notification into a NotificationData record and hands it to the
 * notification service. Along the way it saves any images or MMS parts as local files and works
 * out the toast style. Icons, attached images, large icons and MMS parts are written under the
 * flow local folder. Each file name is built from the content's hash code and a single tick value
 * captured once per run. Send covers the reverse direction, forwarding a reply typed on this side
 * back to the phone.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Version;
using Quavilor.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class NotificationCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public NotificationCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            // Body and its Notification are read without null checks, so the message must carry
            // both.
            NotificationDataContract notificationDataContract = Message.Body.Notification;

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            LogManager.Instance.WriteMessage(" [NotificationCommand] Run");

            LogManager.Instance.WriteMessage("  └ FlowKey: " + notificationDataContract.FlowKey);
            LogManager.Instance.WriteMessage("  └ Key: " + notificationDataContract.Key);

            // Ticks above DateTime.MaxValue.Ticks are replaced with the current time. A missing
            // Title falls back to the application name, and a missing Sender becomes an empty
            // string rather than null.
            NotificationData noti = new NotificationData
            {
                NotiCategory = (NotificationCategory)notificationDataContract.Type,
                Count = notificationDataContract.Count,
                IsVisible = false,
                PackageName = notificationDataContract.PackageName,
                AppDisplayName = notificationDataContract.ApplicationName,
                Ticks = (notificationDataContract.Ticks > DateTime.MaxValue.Ticks) ? DateTime.Now.Ticks : notificationDataContract.Ticks,
                Title = (!string.IsNullOrEmpty(notificationDataContract.Title)) ? notificationDataContract.Title : notificationDataContract.ApplicationName,
                Content = notificationDataContract.Text,
                Sender = (!string.IsNullOrEmpty(notificationDataContract.Sender)) ? notificationDataContract.Sender : "",
                DeviceType = NotificationData.GetDeviceType(),
                IsReplyEnable = notificationDataContract.IsReplyEnable
            };

            // Captured once so that every image and MMS file saved for this notification shares
            // the same tick suffix. It is parsed back to a long for each call.
            string currentTicks = DateTime.Now.Ticks.ToString();

            // Ex) android$$@$$com.quavilor.android.messaging$$@$$ThreadID=6599;$$@$$content://mms-sms/conversations/6599|notification_id$$@$$-1640068866

            if (!string.IsNullOrEmpty(notificationDataContract.Key))
            {
                noti.Key = notificationDataContract.Key;
                // Group is the text after the last '|'. With the example key above it is
                // "notification_id$$@$$-1640068866", and a key with no '|' gives the whole key.
                string[] splitedKey = noti.Key.Split('|');

                noti.Group = splitedKey.Last();

                noti.Tag = FlowKeyManager.Instance.GetTag(notificationDataContract.FlowKey);

                noti.FlowKey = notificationDataContract.FlowKey;

                NotificationDataManager.Instance.SetReplyEnableIfNullKey(notificationDataContract.PackageName, notificationDataContract.Key, notificationDataContract.IsReplyEnable);
            }

            noti.SmallIconBGColor = notificationDataContract.NotificationColor;
            noti.IsChat = notificationDataContract.IsChat;
            noti.PhoneNumber = (notificationDataContract.PhoneNumber);

            noti.MsgId = notificationDataContract.MsgId;

            // The display-name fallback applies to only one package. Other packages keep an empty
            // or "none" name.
            if (string.IsNullOrEmpty(noti.AppDisplayName) || noti.AppDisplayName == "none")
            {
                if (noti.PackageName == "com.sds.mms.ui")
                {
                    noti.AppDisplayName = "Knox Portal";
                }
            }

            // A hash code of zero means the phone sent no such image. Otherwise each image becomes
            // a file named like "noti_42_637000.png" (hash 42, ticks 637000).
            if (notificationDataContract.IconHashCode != 0)
            {
                noti.IconPath = GetImageFile(notificationDataContract.Icon, notificationDataContract.IconHashCode, Convert.ToInt64(currentTicks));
            }

            if (notificationDataContract.AttachImageHashCode != 0)
            {
                noti.ImagePath = GetImageFile(notificationDataContract.AttachImage, notificationDataContract.AttachImageHashCode, Convert.ToInt64(currentTicks));
            }

            if (notificationDataContract.LargeIconHashCode != 0)
            {
                noti.ProfileImagePath = GetImageFile(notificationDataContract.LargeIcon, notificationDataContract.LargeIconHashCode, Convert.ToInt64(currentTicks));
            }

            if (notificationDataContract.SmallIconHashCode != 0)
            {
                string smallIconPath = GetImageFile(notificationDataContract.SmallIcon, notificationDataContract.SmallIconHashCode, Convert.ToInt64(currentTicks));
                noti.SmallIconPath = smallIconPath;
                // With no main icon, the small icon stands in. GetIconPathIfEmpty may wrap it in a
                // coloured circle first.
                if (string.IsNullOrEmpty(noti.IconPath))
                {
                    noti.IconPath = GetIconPathIfEmpty(noti);
                }
            }

            // The composite name takes the small icon name up to its first dot and adds "_m.png".
            // For example, "noti_7_637000.png" becomes "noti_7_637000_m.png". The profile image is
            // then combined with IconPath into that file.
            if (!string.IsNullOrEmpty(noti.ProfileImagePath) && !string.IsNullOrEmpty(noti.SmallIconPath))
            {
                noti.ProfileImageWithIconPath = noti.SmallIconPath.Substring(0, noti.SmallIconPath.IndexOf(".")) + "_m.png";

                ImageUtility.CombineProfileAndIcon(FlowFolders.LocalFolder, noti.IconPath, noti.ProfileImagePath, noti.ProfileImageWithIconPath);
            }

            noti.IsMMS = notificationDataContract.IsMMS;
            noti.IsSuccessGettingMessage = notificationDataContract.IsSuccessGettingMessage;
            // Each MMS part is classified by MIME type. Plain text is kept inline with an empty
            // local file name. Every other type is written to disk through GetMMSFile. The
            // resulting list is stored as JSON.
            if (noti.IsMMS)
            {
                if (notificationDataContract.MMSContents != null)
                {
                    List<MMSData> mmsDataList = new List<MMSData>();

                    foreach (MMSContentsDataContract contentsDataContract in notificationDataContract.MMSContents)
                    {
                        MMSData mmsData = new MMSData();
                        string localFileName = "";

                        // Type is lower-cased before matching, so "IMAGE/JPEG" counts as an image.
                        // A part with a null Type cannot be processed.
                        string mimeType = contentsDataContract.Type.ToLower();

                        LogManager.Instance.Write(" [NotificationCommand] MMS Type : " + mimeType);

                        if (mimeType.StartsWith("image/"))
                        {
                            mmsData.Type = (int)MMSType.Image;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        else if (mimeType.StartsWith("video/"))
                        {
                            mmsData.Type = (int)MMSType.Video;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        else if (mimeType.StartsWith("audio/"))
                        {
                            mmsData.Type = (int)MMSType.Audio;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        else if (mimeType == "text/x-vcard")
                        {
                            mmsData.Type = (int)MMSType.Vcard;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        else if (mimeType == "text/x-vcalendar" || mimeType == "text/x-vtodo")
                        {
                            mmsData.Type = (int)MMSType.Vcalendar;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        else if (mimeType == "text/plain")
                        {
                            mmsData.Type = (int)MMSType.Text;
                            mmsData.Text = contentsDataContract.String;
                        }
                        else
                        {
                            mmsData.Type = (int)MMSType.Unknown;
                            localFileName = GetMMSFile(contentsDataContract.FileName, contentsDataContract.String, contentsDataContract.HashCode, mimeType, Convert.ToInt64(currentTicks));
                        }
                        mmsData.DisplayFileName = contentsDataContract.FileName;
                        mmsData.FileName = localFileName;

                        mmsDataList.Add(mmsData);
                    }

                    noti.SerializedMMSDataList = JsonDataSerializer.Serialize(mmsDataList);
                }
            }

            // Alarm control is offered only when the notification allows reply and the phone's
            // notification version is at least 12. Otherwise it is forced off so IsAlarmOff cannot
            // silence the toast.
            if (notificationDataContract.IsReplyEnable &&
                VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(12))
            {
                noti.NotificationAlarmSupport = true;
                noti.IsAlarmOff = notificationDataContract.IsAlarmOff;
            }
            else
            {
                noti.NotificationAlarmSupport = false;
                noti.IsAlarmOff = false;
            }

            // The ghost toast wins over the silent toast. No sound and no vibration,
            // do-not-disturb mode, or an alarm switched off all produce a ghost toast. Vibration
            // alone gives a silent toast, and sound gives neither flag.
            if ((!notificationDataContract.HasSound && !notificationDataContract.HasVibrate) || NotificationLocalSettings.DoNotDisturbMode || noti.IsAlarmOff)
            {
                noti.IsGhostToast = true;
            }
            else if (!notificationDataContract.HasSound && notificationDataContract.HasVibrate)
            {
                noti.IsSlientToast = true;
            }

            LogManager.Instance.Write(" ** BODY(Notification):");
            // Every non-null property is logged through reflection, except Title, Content,
            // PhoneNumber and AppDisplayName, which are left out of the log.
            foreach (var item in noti.GetType().GetProperties())
            {
                object val = item.GetValue(noti, null);
                if (val != null && item.Name != "Title" && item.Name != "Content" && item.Name != "PhoneNumber" && item.Name != "AppDisplayName")
                {
                    LogManager.Instance.Write(string.Format("   └ {0} - {1}", item.Name, val));
                }
            }

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            // The event argument is 0 for chat notifications and 1 otherwise. DeviceType is read
            // from the stored authenticated device, which must not be null here.
            ValnoRiaAnalytics.Log((new NotificationPostedEventLog(noti.IsChat ? 0 : 1)).AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));

            await AppServiceManager.RunNotificationService(noti);
        }

        /// <summary>
        /// With a profile image present, the bare small icon is returned, because the later
        /// composite step puts it over the profile picture. Otherwise the small icon is centred in
        /// a circle filled with SmallIconBGColor and saved as "&lt;name&gt;_c.png". If that combine
        /// call reports failure, the bare small icon is used instead.
        /// </summary>
        private string GetIconPathIfEmpty(NotificationData notiData)
        {
            if (!string.IsNullOrEmpty(notiData.ProfileImagePath))
            {
                return notiData.SmallIconPath;
            }
            else
            {
                var output = notiData.SmallIconPath.Substring(0, notiData.SmallIconPath.IndexOf(".")) + "_c.png";
                if (ImageUtility.CombineIconInCenterOfCircle(FlowFolders.LocalFolder, notiData.SmallIconPath, System.Drawing.Color.FromArgb(notiData.SmallIconBGColor), output))
                {
                    return output;
                }
                else
                {
                    return notiData.SmallIconPath;
                }
            }
        }

        /// <summary>
        /// The analytics event is logged only after the reply has been handed to the session, and
        /// it needs a stored authenticated device.
        /// </summary>
        public static async Task Send(NotificationReplyMessage notificationReplyMessage, long ticks)
        {
            LogManager.Instance.WriteMessage("[NotificationCommand] Send");
    
            LogManager.Instance.WriteMessage("  └ Ticks: " + ticks.ToString());

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToReplyJsonString(notificationReplyMessage, ticks));

            ValnoRiaAnalytics.Log((new NotificationReplyRequestEventLog())
             .AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }

        /// <summary>
        /// Returns a file name relative to the local folder, not a full path. Base64 data is
        /// decoded and saved under that name. When no data is sent, the first existing local file
        /// whose name contains the hash code is copied to the new name, reusing an image received
        /// earlier. The name is returned even if nothing was written.
        /// </summary>
        private string GetImageFile(string imageString, int imageHashCode, long ticks)
        {
            var output = string.Format("noti_{0}_{1}.png", imageHashCode, ticks);

            if (!string.IsNullOrEmpty(imageString))
            {
                var bytes = Convert.FromBase64String(imageString);
                ImageUtility.SaveImageFile(bytes, FlowFolders.LocalFolder + "\\" + output);
            }
            else
            {
                var files = FileManager.GetFilesContainKeyword(FlowFolders.LocalFolder, imageHashCode.ToString());

                if (files?.Count > 0)
                {
                    FileManager.CopyFile(files.FirstOrDefault(), FlowFolders.LocalFolder + "\\" + output);
                }
            }

            return output;
        }

        /// <summary>
        /// The extension comes from the last dot-separated part of the file name, so
        /// "photo.final.jpg" gives "jpg". Without a dot it comes from the MIME subtype, so
        /// "image/jpeg" gives "jpeg". vCard maps to vcf, vCalendar and vTodo map to ics, and
        /// anything else maps to txt. The file name must not be null.
        /// </summary>
        private string GetMMSFile(string fileName, string fileString, int fileHashCode, string type, long ticks)
        {
            string extension = string.Empty;
            var fileNameComponents = fileName.Split('.');
            if (fileNameComponents.Length > 1)
            {
                extension = fileNameComponents.Last();
            }
            else if (type.StartsWith("image/") || type.StartsWith("video/") || type.StartsWith("audio/"))
            {
                extension = type.Split('/').Last();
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

            // An empty return means the part is kept in the list with no local file.
            if (!FileManager.IsValidExtension(extension))
            {
                return string.Empty;
            }

            var output = string.Format("noti_{0}_{1}.{2}", fileHashCode, ticks, extension);

            // local path
            var localPathFileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(FlowFolders.LocalFolder, output));
            // The combined path is normalised with GetFullPath and must still lie inside the flow
            // local folder. Otherwise nothing is written and an empty name is returned.
            if (!FlowFolders.IsFlowLocalFolder(localPathFileName))
            {
                return string.Empty;
            }

            // Writes the decoded bytes, or copies an earlier file whose name contains the hash
            // when no data came. Like GetImageFile, it returns the relative name.
            if (!string.IsNullOrEmpty(fileString))
            {
                var bytes = Convert.FromBase64String(fileString);
                System.IO.File.WriteAllBytes(localPathFileName, bytes);
            }
            else
            {
                var files = FileManager.GetFilesContainKeyword(FlowFolders.LocalFolder, fileHashCode.ToString());

                if (files?.Count > 0)
                {
                    FileManager.CopyFile(files.FirstOrDefault(), localPathFileName);
                }
            }

            return output;
        }
    }
}
