/*
 * UDP request types Start, Stop and Receive as a DataContract enum with fixed values.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Connection.Udp
{
    [DataContract]
    public enum UdpRequestType
    {
        [EnumMember]
        Start = 0,
        [EnumMember]
        Stop = 1,
        [EnumMember]
        Receive = 2,
    }
}
