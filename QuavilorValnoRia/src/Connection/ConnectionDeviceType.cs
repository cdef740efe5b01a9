/*
 * Connected device types as a DataContract enum starting at 1, so 0 has no name.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Connection
{
    [DataContract]
    public enum ConnectionDeviceType
    {
        [EnumMember]
        Phone = 1,
        [EnumMember]
        Tablet = 2,
        [EnumMember]
        Watch = 3,
    }
}
