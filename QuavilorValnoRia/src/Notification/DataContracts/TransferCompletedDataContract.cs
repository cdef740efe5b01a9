/*
 * Outcome of one transfer: a success flag, the share id sent as share_id, a send flag and the
 * remaining count. The body uses it for both of its completion sections.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class TransferCompletedDataContract
    {
        [DataMember(Name = "isSuccess")]
        public bool IsSuccess { get; set; }

        [DataMember(Name = "share_id")]
        public string ShareId { get; set; }

        [DataMember(Name = "isSend")]
        public bool IsSend { get; set; }

        [DataMember(Name = "remainCnt")]
        public int RemainCount { get; set; }
    }
}
