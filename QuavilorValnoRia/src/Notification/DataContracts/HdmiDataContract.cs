/*
 * Reports whether an HDMI display is connected, sent as isConnected.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class HdmiDataContract
    {
        [DataMember(Name = "isConnected")]
        public bool IsConnected { get; set; }
    }
}
