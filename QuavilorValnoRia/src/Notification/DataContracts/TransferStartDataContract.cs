/*
 * Start of a socket transfer: a share id, a long offset and the remaining count, under share_id,
 * offset and remainCnt.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class TransferStartDataContract
    {
        [DataMember(Name = "share_id")]
        public string ShareId { get; set; }

        [DataMember(Name = "offset")]
        public long Offset { get; set; }

        [DataMember(Name = "remainCnt")]
        public int RemainCount {get; set;}
    }
}
