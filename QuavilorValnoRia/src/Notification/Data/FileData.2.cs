/*
 * Describes one shared file as an SQLite row tied by foreign key to a NotificationData row, and
 * builds new rows through GetFileData. The factory stores the size as text and starts the transfer
 * in the Connecting state. For files that are not the caller's own, it also records the folder
 * they are received into.
 */
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.ValnoRia.Notification.Configuration;
using SQLite.Net.Attributes;
using System;

namespace Quavilor.ValnoRia.Notification.Data
{
    public class FileData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [ForeignKey(typeof(NotificationData))]
        public Guid NotificationDataId { get; set; }

        /// <summary>
        /// Related NotificationData object matched through NotificationDataId; CascadeRead loads it
        /// when the file row is read with its children.
        /// </summary>
        [ManyToOne(CascadeOperations = CascadeOperation.CascadeRead)]
        public NotificationData ParentData { get; set; }

        public string FileSize { get; set; }

        public string ShareID { get; set; }

        public string FilePath { get; set; }

        public string RelativeFilePath { get; set; }

        public string ReceivedFolderPath { get; set; }

        public string CompletedFileSize { get; set; }

        public bool IsRemovedFile { get; set; }

        [NotNull, Default(true, FileShareStatus.Connecting)]
        public FileShareStatus FileTransferStatus { get; set; }

        public static FileData GetFileData(string filePath, ulong fileSize, string shareId, string relativeFilePath, bool isMine = false, string dropFolderPath = "")
        {
            var fileData = new FileData();
            // Stored as decimal text, so 1048576 becomes "1048576".
            fileData.FileSize = fileSize.ToString();
            fileData.ShareID = shareId;
            fileData.FilePath = filePath;
            fileData.RelativeFilePath = relativeFilePath;
            fileData.FileTransferStatus = FileShareStatus.Connecting;

            // Own files get no received folder. For other files, a non-empty dropFolderPath wins
            // over FlowFolders.IncomingFolder; if both are empty, ReceivedFolderPath stays null.
            if (isMine == false)
            {
                if(string.IsNullOrEmpty(dropFolderPath) == false)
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
