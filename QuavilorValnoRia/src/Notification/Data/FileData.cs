/*
 * Stores one file of a transfer as a SQLite row tied to its parent notification, and builds new
 * file entries. NotificationDataId holds the parent's UniqueID, and the ManyToOne link lets the
 * parent be loaded with the row. GetFileData fills in the size, share and path fields and sets the
 * status to Connecting. For incoming files it also picks a receive folder.
 */
using System;
using SQLite.Net.Attributes;
using Quavilor.Collections.Generic;
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.ValnoRia.Notification.Configuration;
namespace Quavilor.ValnoRia.Notification.Data
{
    public class FileData
    {
        [PrimaryKey]
        [AutoIncrement]
        public Int32 Id { get; set; }

        /// <summary>
        /// Holds the UniqueID (the Guid primary key) of the owning NotificationData row.
        /// </summary>
        [ForeignKey(typeof(NotificationData))]
        public Guid NotificationDataId { get; set; }

        /// <summary>
        /// CascadeRead loads the parent when this row is read with its relations, but does not
        /// write the parent back on insert or update.
        /// </summary>
        [ManyToOne(CascadeOperations = CascadeOperation.CascadeRead)]
        public NotificationData ParentData { get; set; }

        /// <summary>
        /// Kept as text: GetFileData stores the decimal form of a ulong size, so 1024 becomes
        /// "1024".
        /// </summary>
        public string FileSize { get; set; }
        public string ShareID { get; set; }
        public string FilePath { get; set; }
        public string RelativeFilePath { get; set; }
        public string ReceivedFolderPath { get; set; }
        public string CompletedFileSize { get; set; }
        public bool IsRemovedFile { get; set; }

        /// <summary>
        /// The column can't hold null, and GetFileData also sets Connecting explicitly on every new
        /// entry.
        /// </summary>
        [NotNull]
        [DefaultAttribute(true, FileShareStatus.Connecting)]
        public FileShareStatus FileTransferStatus { get; set; }

        public static FileData GetFileData(string filePath, ulong fileSize, string shareId, string relativeFilePath, bool isMine = false, string dropFolderPath = "")
        {
            FileData fileData = new FileData();

            fileData.FileSize = fileSize.ToString();
            fileData.ShareID = shareId;
            fileData.FilePath = filePath;
            fileData.RelativeFilePath = relativeFilePath;
            fileData.FileTransferStatus = FileShareStatus.Connecting;

            // Only received files get a receive folder. A non-empty dropFolderPath wins over
            // FlowFolders.IncomingFolder, and if both are empty ReceivedFolderPath stays null.
            if (isMine == false)
            {
                if (string.IsNullOrEmpty(dropFolderPath) == false)
                {
                    fileData.ReceivedFolderPath = dropFolderPath;
                }
                else if (string.IsNullOrEmpty(FlowFolders.IncomingFolder) == false)
                {
                    fileData.ReceivedFolderPath = FlowFolders.IncomingFolder;
                }
            }

            return fileData;
        }
    }
}
