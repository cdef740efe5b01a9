/*
 * Data contract carrying a title, a body and a protocol version; the version is serialized under
 * the key "VERSION".
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Messages
{
    [DataContract]
    public sealed class TextTransferInfo
    {
        public TextTransferInfo()
        {
        }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Body")]
        public string Body { get; set; }

        [DataMember(Name = "VERSION")]
        public int ProtocolVersion { get; set; }
    }
}
