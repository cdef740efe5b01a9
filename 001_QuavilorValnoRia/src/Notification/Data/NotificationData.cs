using System;
using System.Collections.Generic;
using SQLite.Net.Attributes;
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Notification.Configuration;
namespace Quavilor.ValnoRia.Notification.Data
{
    /// <summary>
    /// A stored notification row keyed by UniqueID. Received-content entries also carry transfer
    /// state, and folder transfers hold child FileData rows.
    /// </summary>
    public class NotificationData
    {
        public static readonly string SharedContentsDefaultIconPath = "Assets/Notifications/icon_default.png";
        public static readonly string SharedContentsToastIconPath = "Assets/Notifications/Toast Notification_Icon_Default.png";
        public static readonly string ClipboardToastIconPath = "Assets/Notifications/Toast Notification_Icons_Clipboard.png";
        public static readonly string TextSharingDefaultIconPath = "Assets/OneUI/flowhistory/ic_flow_text.png";
        public static readonly string TextTransferDefaultIconPath = "Assets/Notifications/Toast Notification_Icons_Text.png";
        public static readonly string DeleteIconPath = "Assets/Notifications/icon_close_normal.png";
        public static readonly string SharedContentsFilterName = "[Received content]";
        public static readonly string SharedContentsGroupName = "Defer";
        public DeviceKind DeviceType { get; set; } = DeviceKind.Phone;   //new key added for OneUi support in windows. by default device will be phone only.

        /// <summary>
        /// Each new instance gets a fresh Guid. Callers that need a known key overwrite it
        /// afterwards, as GetDeferNotificationData does.
        /// </summary>
        public NotificationData()
        {
            this.UniqueID = Guid.NewGuid();
            IsGhostToast = false;
            IsSlientToast = false;
        }

        [PrimaryKey]
        public Guid UniqueID { get; set; }
        public NotificationCategory NotiCategory { get; set; }
        public string PackageName { get; set; }
        public string AppDisplayName { get; set; }
        public string Group { get; set; }
        public string Tag { get; set; }
        public bool IsRead { get; set; }
        public string IconPath { get; set; }
        public string SmallIconPath { get; set; }
        public int SmallIconBGColor { get; set; }
        public string ProfileImagePath { get; set; }
        public string ProfileImageWithIconPath { get; set; }
        public string ImagePath { get; set; }
        public string HeroImagePath { get; set; }
        public string WearableBGImagePath { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public long Ticks { get; set; }
        public bool IsReplyEnable { get; set; }
        public string Key { get; set; }
        public string FlowKey { get; set; }
        public string RemoveKey { get; set; }
        public int Summary { get; set; }
        public bool IsVisible { get; set; }
        public int Count { get; set; }
        public bool IsMine { get; set; }
        public bool IsChat { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsRemovedFromPhone { get; set; }
        public bool IsFileDeleted { get; set; }
        public string OgTitle { get; set; }
        public string OgDescription { get; set; }
        public string Url { get; set; }
        public bool IsReplyFailed { get; set; }
        public bool IsTransferFailed { get; set; }
        public bool IsTransferProgress { get; set; }

        /// <summary>
        /// The column may not hold null, and its declared default is Unknown.
        /// </summary>
        [NotNull]
        [DefaultAttribute(true, FileShareStatus.Unknown)]
        public FileShareStatus FileTransferStatus { get; set; }

        public string FileSize { get; set; }
        public string CompletedFileSize { get; set; }
        public Guid PreviousUniqueID { get; set; }
        public string ShareID { get; set; }
        public bool IsRemovedFile { get; set; }
        public string FileToken { get; set; }

        public string PhoneNumber { get; set; }

        public string MsgType { get; set; }
        public string MsgId { get; set; }
        public string Sender { get; set; }
        public bool IsMMS { get; set; }
        public string SerializedMMSDataList { get; set; }
        public bool IsSuccessGettingMessage { get; set; }
        public bool IsGhostToast { get; set; }
        public bool IsSlientToast { get; set; }
        public string RelativeFilePath { get; set; }
        public string ReceivedFolderPath { get; set; }
        public bool IsFolderTransfer { get; set; }

        /// <summary>
        /// Reads, inserts and deletes cascade to the FileData rows. The list stays null unless a
        /// folder transfer or a caller creates it.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.CascadeRead | CascadeOperation.CascadeInsert | CascadeOperation.CascadeDelete)]
        public List<FileData> Files { get; set; } = null;
        //Tel App
        public bool NotificationAlarmSupport { get; set; }
        public bool IsAlarmOff { get; set; }
        public bool IsSnoozeEnabled { get; set; }

        /// <summary>
        /// Builds a received-content entry in the "Defer" group. Passing Guid.Empty keeps the id
        /// made by the constructor, and Ticks uses local time.
        /// </summary>
        public static NotificationData GetDeferNotificationData(string title, string body, NotificationCategory category, string iconPath, string tag, Guid uniqueId, 
            bool isMine = false, string shareId = "", string fileToken = "", ulong fileSize = 0, string relativeFilePath = "", string dropFolderPath = "", bool isFolderTransfer = false)
        {
            NotificationData nd = new NotificationData();
            
            if(uniqueId != Guid.Empty)
                nd.UniqueID = uniqueId;
            nd.Title = title;
            nd.Content = body;
            nd.Ticks = DateTime.Now.Ticks;
            nd.AppDisplayName = NotificationData.SharedContentsFilterName;
            nd.NotiCategory = category;
            nd.Group = NotificationData.SharedContentsGroupName;
            nd.IconPath = iconPath;
            nd.Tag = tag;
            nd.IsMine = isMine;
            // The default fileSize of 0 becomes "0", which the File case below compares against.
            nd.FileSize = fileSize.ToString();
            nd.Sender = ValnoRiaSettings.PhoneDeviceName;

            //newly added to support OneUI
            nd.DeviceType = NotificationData.GetDeviceType();

            // Shared contents and text are Connecting when sent from this side and NotFile when
            // received. Other categories keep the status as constructed.
            switch(category)
            {
                case NotificationCategory.SharedContents:
                case NotificationCategory.TextTransfer:
                    if (isMine == true)
                        nd.FileTransferStatus = FileShareStatus.Connecting;
                    else
                        nd.FileTransferStatus = FileShareStatus.NotFile;
                    break;
                case NotificationCategory.File:
                    // A File with size "0" is settled at once: Accepted when sent, Rejected when
                    // received. Any other size starts Connecting.
                    if (nd.FileSize == "0")
                        nd.FileTransferStatus = isMine == true ? FileShareStatus.Accepted : FileShareStatus.Rejected;
                    else
                        nd.FileTransferStatus = FileShareStatus.Connecting;
                    break;
            }

            // Uses the same folder precedence as FileData.GetFileData, and only for received
            // files.
            if (category == NotificationCategory.File && isMine == false)
            {
                if (string.IsNullOrEmpty(dropFolderPath) == false)
                {
                    nd.ReceivedFolderPath = dropFolderPath;
                }
                else if (string.IsNullOrEmpty(FlowFolders.IncomingFolder) == false)
                {
                    nd.ReceivedFolderPath = FlowFolders.IncomingFolder;
                }
            }

            // Empty optional arguments leave these fields null rather than "".
            if (string.IsNullOrEmpty(shareId) == false)
                nd.ShareID = shareId;

            if (string.IsNullOrEmpty(fileToken) == false)
                nd.FileToken = fileToken;

            if (string.IsNullOrEmpty(relativeFilePath) == false)
                nd.RelativeFilePath = relativeFilePath;

            // A folder transfer gets an empty Files list ready for its FileData rows. Otherwise
            // Files stays null.
            if (isFolderTransfer == true)
            {
                nd.IsFolderTransfer = true;
                if (nd.Files == null)
                    nd.Files = new List<FileData>();
            }

            return nd;
        }

        /// <summary>
        /// Falls back to Phone when no device is authenticated or when its type is Unknown.
        /// </summary>
        public static DeviceKind GetDeviceType()
        {
            DeviceKind deviceType;
            if (AuthenticationLocalSettings.AuthenticatedDevice == null || AuthenticationLocalSettings.AuthenticatedDevice?.DeviceType == DeviceKind.Unknown)
            {
                deviceType = DeviceKind.Phone;
            }
            else
            {
                deviceType = AuthenticationLocalSettings.AuthenticatedDevice.DeviceType;
            }

            return deviceType;
        }

        /// <summary>
        /// MemberwiseClone copies only the top level. The copy shares the Files list and other
        /// references, and keeps the same UniqueID.
        /// </summary>
        public NotificationData SwallowCopy()
        {
            return this.MemberwiseClone() as NotificationData;
        }
    }
}
