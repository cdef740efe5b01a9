/*
 * Holds one stored notification as a SQLite row: mirrored phone notifications, text and URL
 * shares, file transfers and MMS. The Guid UniqueID is the key, and FileData rows point back to it
 * through the OneToMany Files list. GetDeferNotificationData builds the entries for shared
 * content. It fixes the group and display name to the shared-content constants and picks a
 * starting FileTransferStatus from the category, the sending side and the size. It also copies
 * share, token and path details when they are given.
 */
using SQLite.Net.Attributes;
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.ValnoRia.Notification.Configuration;
using System;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Notification.Data
{
    public partial class NotificationData
    {
        //Basic
        public static readonly string SharedContentsDefaultIconPath = "Assets/Notifications/icon_default.png";
        public static readonly string SharedContentsToastIconPath = "Assets/Notifications/Toast Notification_Icon_Default.png";
        public static readonly string ClipboardToastIconPath = "Assets/Notifications/Toast Notification_Icons_Clipboard.png";
        public static readonly string TextSharingDefaultIconPath = "Assets/Notifications/icon_text_sharing.png";
        public static readonly string TextTransferDefaultIconPath = "Assets/Notifications/Toast Notification_Icons_Text.png";
        public static readonly string DeleteIconPath = "Assets/Notifications/icon_close_normal.png";
        public static readonly string SharedContentsFilterName = "[Received content]";
        public static readonly string SharedContentsGroupName = "Defer";

        /// <summary>
        /// Each new instance gets a fresh Guid. GetDeferNotificationData replaces it only when a
        /// non-empty id is passed.
        /// </summary>
        public NotificationData()
        {
            UniqueID = Guid.NewGuid();
            IsGhostToast = false;
            IsSlientToast = false;
        }
        /// <summary>
        /// Primary key, and the target of FileData.NotificationDataId.
        /// </summary>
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

        //Filetransfer
        public bool IsReplyFailed { get; set; }
        public bool IsTransferFailed { get; set; }
        public bool IsTransferProgress { get; set; }
        /// <summary>
        /// Not nullable, with Unknown as the stored default. Categories that
        /// GetDeferNotificationData's switch does not handle keep the enum's default value there.
        /// </summary>
        [NotNull]
        [Default(true, FileShareStatus.Unknown)]
        public FileShareStatus FileTransferStatus { get; set; }
        public string FileSize { get; set; }
        public string CompletedFileSize { get; set; }
        public Guid PreviousUniqueID { get; set; }
        public string ShareID { get; set; }
        public bool IsRemovedFile { get; set; }
        public string FileToken { get; set; }
        /// <summary>
        /// CascadeOperation.All makes the child FileData rows read, insert and delete together with
        /// this row when the WithChildren operations are used.
        /// </summary>
        [OneToMany(
           CascadeOperations = CascadeOperation.All)]
        public List<FileData> Files { get; set; }
        //MMS
        public string PhoneNumber { get; set; }
        public string MsgType { get; set; }
        public string MsgId { get; set; }
        public string Sender { get; set; }
        public bool IsMMS { get; set; }
        public string SerializedMMSDataList { get; set; }

        // SMS
        public bool IsSuccessGettingMessage { get; set; }

        // Mirroring Tile
        public bool IsGhostToast { get; set; }
        public bool IsSlientToast { get; set; }

        public string RelativeFilePath { get; set; }
        public string ReceivedFolderPath { get; set; }
        public bool IsFolderTransfer { get; set; }

        // snooze update settings
        public bool IsSnoozeEnabled { get; set; }

        /// <summary>
        /// Builds a shared-content entry. It stamps the current local time in Ticks, fixes
        /// AppDisplayName and Group to the shared-content constants, sets the status by category,
        /// and sets optional fields only when their arguments are non-empty, so skipped ones stay
        /// null.
        /// </summary>
        public static NotificationData GetDeferNotificationData(string title, string body, NotificationCategory category, string iconPath, string tag, Guid uniqueId, bool isMine = false, string shareId = "", string fileToken = "", ulong fileSize = 0, string relativeFilePath = "", string dropFolderPath = "", bool isFolderTransfer = false)
        {
            var data = new NotificationData();
            // Guid.Empty means "no id given", so the constructor's new Guid stays in place.
            if (uniqueId != Guid.Empty)
                data.UniqueID = uniqueId;
            data.Title = title;
            data.Content = body;
            data.Ticks = DateTime.Now.Ticks;
            data.AppDisplayName = SharedContentsFilterName;
            data.NotiCategory = category;
            data.Group = SharedContentsGroupName;
            data.IconPath = iconPath;
            data.Tag = tag;
            data.IsMine = isMine;
            // With the default fileSize of 0 this gives "0", which the File case tests for below.
            data.FileSize = fileSize.ToString();

            switch (category)
            {
                case NotificationCategory.Text:
                case NotificationCategory.URL:
                    // Text or a URL sent from this side is tracked as a transfer only when the
                    // connected phone's protocol is 10 or later. Otherwise it is marked NotFile.
                    if (isMine && ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion >= 10)
                        data.FileTransferStatus = FileShareStatus.Connecting;
                    else
                        data.FileTransferStatus = FileShareStatus.NotFile;
                    break;
                case NotificationCategory.File:
                    // A zero size means there is nothing to transfer. For example, fileSize 0 with
                    // isMine true gives Sent at once, and with isMine false gives Received. Any
                    // other size starts at Connecting.
                    if (data.FileSize == "0")
                    {
                        data.FileTransferStatus = isMine ? FileShareStatus.Sent : FileShareStatus.Received;
                    }
                    else
                    {
                        data.FileTransferStatus = FileShareStatus.Connecting;
                    }
                    break;
            }

            // Same folder rule as FileData.GetFileData: a non-empty drop folder first, then the
            // incoming folder, otherwise ReceivedFolderPath stays null. It applies only to
            // received files.
            if (category == NotificationCategory.File && !isMine)
            {
                if (!string.IsNullOrEmpty(dropFolderPath))
                {
                    data.ReceivedFolderPath = dropFolderPath;
                }
                else if (!string.IsNullOrEmpty(FlowFolders.IncomingFolder))
                {
                    data.ReceivedFolderPath = FlowFolders.IncomingFolder;
                }
            }

            if (!string.IsNullOrEmpty(shareId))
                data.ShareID = shareId;
            if (!string.IsNullOrEmpty(fileToken))
                data.FileToken = fileToken;

            if (!string.IsNullOrEmpty(relativeFilePath))
            {
                data.RelativeFilePath = relativeFilePath;
            }

            // Files is created only for folder transfers. For single items it stays null, so
            // callers must check before adding.
            if (isFolderTransfer)
            {
                data.IsFolderTransfer = true;
                if (data.Files == null)
                    data.Files = new List<FileData>();
            }

            return data;
        }
    }
}
