/*
 * Defines a data contract for a test result, whose members are serialized under the names given in
 * their DataMember attributes.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Test
{
    [DataContract]
    public sealed class ValnoRiaTestResult
    {
        public ValnoRiaTestResult()
        {
        }

        /// <summary>
        /// Result ID
        /// </summary>
        [DataMember(Name = "Id")]
        public string ID { get; set; }

        [DataMember(Name = "Command")]
        public string Command { get; set; }

        [DataMember(Name = "Status")]
        public string Status { get; set; }

        [DataMember(Name = "Description")]
        public string Description { get; set; }

        [DataMember(Name = "ConnectionTime")]
        public double ConnectionTime { get; set; }

        [DataMember(Name = "TransferTime")]
        public double TransferTime { get; set; }

        /// <summary>
        /// RetryCount is a long and TotalSize is a ulong, which are wider than int and uint.
        /// </summary>
        [DataMember(Name = "RetryCount")]
        public long RetryCount { get; set; }

        [DataMember(Name = "SuccessFileCount")]
        public int SuccessFileCount { get; set; }

        [DataMember(Name = "TotalSize")]
        public ulong TotalSize { get; set; }

    }
}
