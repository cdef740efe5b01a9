/*
 * Carries a finished socket operation's results to event handlers as settable properties; the full
 * constructor fills the file-share fields, while the file list and clipboard fields are set
 * afterwards through their setters.
 */
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Notification.Connection
{
    // 소켓 처리가 완료되면 실행하는 이벤트 핸들러의 인수.
    public class SocketCompletedEventArgs
    {
        /// <summary>
        /// Leaves every property at its default: null for strings and lists, zero for the count and
        /// enums.
        /// </summary>
        public SocketCompletedEventArgs()
        {
        }

        /// <summary>
        /// Stores the caller's list by reference, so later changes to it show through
        /// ShareContents.
        /// </summary>
        public SocketCompletedEventArgs(string groupId, List<ShareContentsDataContract> shareContents, string lastFileShareId, FileShareStatus lastFileShareStatus, int remoteRemainCount, FileShareFailedReason failedReason)
        {
            GroupId = groupId;
            ShareContents = shareContents;
            LastFileShareId = lastFileShareId;
            LastFileShareStatus = lastFileShareStatus;
            RemoteRemainCount = remoteRemainCount;
            FailedReason = failedReason;
        }

        public string GroupId { get; set; }
        public List<ShareContentsDataContract> ShareContents { get; set; }
        public string LastFileShareId { get; set; }
        public FileShareStatus LastFileShareStatus { get; set; }
        public int RemoteRemainCount { get; set; }
        public FileShareFailedReason FailedReason { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it stays null until assigned.
        /// </summary>
        public List<FileDataContract> FileList { get; set; }
        public string ClipboardStrings { get; set; }
        public ClipboardType ClipboardShareType { get; set; }
    }
}
