/*
 * Describes one shared item, a file or a text, with its share id and the share id of its parent
 * folder, for exchange with the phone. Only members marked DataMember are serialized; IsSending,
 * GroupId, IsFinished, FileStatus, UniqueId and IsFailed hold local state only and never reach the
 * phone.
 */
using Quavilor.ValnoRia.Notification.Data;
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class ShareContentsDataContract
    {
        public ShareContentsDataContract()
        {
            this.IsSyncContents = false;
        }

        [DataMember(Name = "contentType")]
        public string ContentType {get; set;}

        [DataMember(Name = "fileInfoData")]
        public FileDataContract FileInfoData {get; set;}

        [DataMember(Name = "textInfoData")]
        public TextDataContract TextInfoData {get; set;}

        [DataMember(Name = "isSyncContents")]
        public bool IsSyncContents { get; set; }

        [DataMember(Name = "shareId")]
        public string ShareId { get; set; }

        /// <summary>
        /// The property is named FolderShareId, but on the wire the field is parentId.
        /// </summary>
        [DataMember(Name = "parentId")]
        public string FolderShareId { get; set; }

        [DataMember(Name = "lastMousePoint")]
        public Windows.Foundation.Point LastMousePoint { get; set; }

        /// <summary>
        /// Not marked DataMember, so neither this flag nor the members below it are sent or
        /// received.
        /// </summary>
        public bool IsSending { get; set; }

        public string GroupId { get; set; }

        public bool IsFinished { get; set; }

        public FileShareStatus FileStatus { get; set; }

        public Guid UniqueId { get; set; }

        public bool IsFailed { get; set; }
    }

}
