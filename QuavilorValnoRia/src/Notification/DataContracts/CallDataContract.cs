/*
 * Describes a phone call for data contract serialization: a video flag plus name, number, call
 * state, number type and user icon strings.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract()]
    public class CallDataContract
    {
        [DataMember(Name = "bVideoCallFlag")]
        public bool IsVideoCall { get; set; }

        [DataMember(Name = "sName")]
        public string Name { get; set; }

        [DataMember(Name = "sNumber")]
        public string Number { get; set; }

        [DataMember(Name = "sCallState")]
        public string CallState { get; set; }

        [DataMember(Name = "sNumberType")]
        public string NumberType { get; set; }

        /// <summary>
        /// The icon travels as a plain string, and this class does no encoding or decoding of it.
        /// </summary>
        [DataMember(Name = "sUserIcon")]
        public string UserIconBase64 { get; set; }
    }
}
