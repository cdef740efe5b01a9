/*
 * Holds the FCM "data" payload, whose only field is "appData".
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public class SMPFCMRequestSubData
    {
        [DataMember(Name = "appData", EmitDefaultValue = false)]
        public string AppData { get; set; }
    }
}
