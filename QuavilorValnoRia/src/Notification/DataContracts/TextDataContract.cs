/*
 * Text content of a shared item, a title and a body; the constructor sets nothing.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class TextDataContract
    {
        public TextDataContract()
        {

        }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }
    }
}
