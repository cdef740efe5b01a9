/*
 * Defines two data-contract message types whose member names set the serialized field names.
 * FileTransferInfo describes a set of files as separate lists (names, sizes, ids, tokens, relative
 * paths) plus flags, a drop point and a protocol version; FileTransferResult reports totals,
 * timings, a retry count and a status for a transfer.
 */
using System;
using System.Collections.Generic;

using Windows.Foundation;
using Windows.Storage;

using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Messages
{
    [DataContract]
    public sealed class FileTransferInfo
    {
        /// <summary>
        /// Every list except DropFolderPaths starts empty, so code that builds a message with new
        /// can add to them at once. Data contract deserialization does not run this constructor, so
        /// members absent from incoming data stay null or default.
        /// </summary>
        public FileTransferInfo()
        {
            UniqueIds = new List<Guid>();
            FileNames = new List<string>();
            FileSizes = new List<ulong>();
            FileGuids = new List<Guid>();
            FolderGuids = new List<Guid>();
            FileTokens = new List<string>();
            IsSending = false;
            RelativeFilePaths = new List<string>();
            IsOnlyForUIUpdate = false;
        }

        /// <summary>
        /// The serialized name is singular "UniqueId" although the property is plural; renaming the
        /// property keeps the wire name, while changing Name changes it.
        /// </summary>
        [DataMember(Name = "UniqueId")]
        public List<Guid> UniqueIds { get; set; }
        [DataMember(Name = "CreatedTicks")]
        public String CreatedTicks { get; set; }
        [DataMember(Name = "FileNames")]
        public List<string> FileNames { get; set; }
        [DataMember(Name = "FileSizes")]
        public List<ulong> FileSizes { get; set; }
        [DataMember(Name = "FileGuids")]
        public List<Guid> FileGuids { get; set; }
        [DataMember(Name = "FolderGuids")]
        public List<Guid> FolderGuids { get; set; }
        [DataMember(Name = "FileTokens")]
        public List<String> FileTokens { get; set; }
        [DataMember(Name = "IsSending")]
        public bool IsSending { get; set; }
        /// <summary>
        /// ProtocolVersion goes out under the key "VERSION" and is zero unless it is set.
        /// </summary>
        [DataMember(Name = "VERSION")]
        public int ProtocolVersion { get; set; }
        [DataMember(Name = "MacAddress")]
        public string MacAddress { get; set; }
        [DataMember(Name = "RelativeFilePaths")]
        public List<string> RelativeFilePaths { get; set; }
        /// <summary>
        /// This list and CreatedTicks are not created in the constructor, so they stay null until
        /// they are assigned.
        /// </summary>
        [DataMember(Name = "DropFolderPaths")]
        public List<string> DropFolderPaths { get; set; }

        // this data field is Point data type of Windows.Foundation.
        [DataMember(Name = "DropPoint")]
        public Point DropPoint
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor sets this to false; AddItemByForce has the same false default as a bool.
        /// </summary>
        [DataMember(Name = "IsOnlyForUIUpdate")]
        public bool IsOnlyForUIUpdate { get; set; }
        [DataMember(Name = "AddItemByForce")]
        public bool AddItemByForce { get; set; }
    }

    /// <summary>
    /// Has no initial values of its own, so numbers start at zero and strings at null until they
    /// are set.
    /// </summary>
    [DataContract]
    public sealed class FileTransferResult
    {
        public FileTransferResult() { }
        [DataMember(Name = "TotalSize")]
        public UInt64 TotalSize { get; set; }
        [DataMember(Name = "ConnectionTime")]
        public double ConnectionTime { get; set; }
        [DataMember(Name = "TransferTime")]
        public double TransferTime { get; set; }
        [DataMember(Name = "Id")]
        public Int64 Id { get; set; }
        [DataMember(Name = "RetryCount")]
        public Int64 RetryCount { get; set; }
        [DataMember(Name = "Status")]
        public string Status { get; set; }
        [DataMember(Name = "Description")]
        public string Description { get; set; }
    }
}
