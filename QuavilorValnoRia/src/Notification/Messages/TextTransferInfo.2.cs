/*
 * Data contract holding a title, body and protocol version. The DataMember names fix the
 * serialized keys, so ProtocolVersion is written as "VERSION".
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Messages
{
    [DataContractAttribute]
    public sealed class TextTransferInfo
    {
        public TextTransferInfo()
        {
        }
        [DataMemberAttribute(Name = "Title")]
        public string Title { get; set; }

        [DataMemberAttribute(Name = "Body")]
        public string Body { get; set; }


        [DataMemberAttribute(Name = "VERSION")]
        public int ProtocolVersion { get; set; }
    }
}
