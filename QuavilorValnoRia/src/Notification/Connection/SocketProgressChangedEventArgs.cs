/*
 * Carries the progress of one file transfer, optionally part of a folder transfer, as a
 * data-contract object whose members are all serialized. The full constructor stores the file and
 * folder byte counts, status codes as integers, command flags and content type. It derives Percent
 * from the folder counts when a folder share id is given, otherwise from the file counts.
 */
using Quavilor.ValnoRia.Notification.Data;
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    [DataContractAttribute]
    public class SocketProgressChangedEventArgs
    {
        /// <summary>
        /// Parameterless constructor that leaves every member at its default, including Percent at
        /// 0.
        /// </summary>
        public SocketProgressChangedEventArgs()
        {
        }

        public SocketProgressChangedEventArgs(string fileName, string filePath, long totalBytes, long completedBytes,
                                              string groupId, string shareId, FileShareStatus status,
                                              bool needToSendStartCommand, bool needToSendCompletedCommand,
                                              string contentType = "FILE", long offset = 0, string folderShareId = "", long folderTotalBytes = 0,
                                              long folderCompletedBytes = 0, FileShareStatus folderStatus = FileShareStatus.None)
        {
            FileName = fileName;
            FilePath = filePath;
            TotalBytes = totalBytes;
            CompletedBytes = completedBytes;
            GroupId = groupId;
            ShareId = shareId;
            // Statuses are stored as the integer value of FileShareStatus; folderStatus defaults
            // to FileShareStatus.None.
            Status = (int)status;
            NeedToSendStartCommand = needToSendStartCommand;
            NeedToSendCompletedCommand = needToSendCompletedCommand;
            ContentType = contentType;
            Offset = offset;
            FolderShareId = folderShareId;
            FolderTotalBytes = folderTotalBytes;
            FolderCompletedBytes = folderCompletedBytes;
            FolderStatus = (int)folderStatus;
            if (string.IsNullOrEmpty(folderShareId))
                if (totalBytes != 0)
                    Percent = (int)Math.Round(Convert.ToDouble((completedBytes * 100) / totalBytes));
                else
                    Percent = 0;
            else if (folderTotalBytes != 0)
                Percent = (int)Math.Round(Convert.ToDouble((folderCompletedBytes * 100) / folderTotalBytes));
            else
                Percent = 0;
        }

        [DataMemberAttribute]
        public string FileName { get; set; }

        [DataMemberAttribute]
        public string FilePath { get; set; }

        [DataMemberAttribute]
        public long TotalBytes { get; set; }

        [DataMemberAttribute]
        public long CompletedBytes { get; set; }

        /// <summary>
        /// Set only by the full constructor; changing the byte counts afterwards does not update
        /// it.
        /// </summary>
        [DataMemberAttribute]
        public int Percent { get; set; }

        [DataMemberAttribute]
        public string GroupId { get; set; }

        [DataMemberAttribute]
        public string ShareId { get; set; }

        [DataMemberAttribute]
        public int Status { get; set; }

        [DataMemberAttribute]
        public bool NeedToSendStartCommand { get; set; }

        [DataMemberAttribute]
        public bool NeedToSendCompletedCommand { get; set; }

        [DataMemberAttribute]
        public string ContentType { get; set; }

        [DataMemberAttribute]
        public long Offset { get; set; }

        [DataMemberAttribute]
        public string FolderShareId { get; set; }

        [DataMemberAttribute]
        public long FolderTotalBytes { get; set; }

        [DataMemberAttribute]
        public long FolderCompletedBytes { get; set; }

        [DataMemberAttribute]
        public int FolderStatus { get; set; }
    }
}
