/*
 * Transport kinds for a connection as a DataContract enum with fixed values 0 to 3.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Connection
{
    [DataContract]
    public enum ConnectionKind
    {
        [EnumMember]
        Bluetooth = 0,
        [EnumMember]
        Dnssd = 1,
        [EnumMember]
        Udp = 2,
        [EnumMember]
        Usb = 3,
    }
}
