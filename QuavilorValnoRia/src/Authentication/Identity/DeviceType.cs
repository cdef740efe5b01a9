using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Values are explicit, so they hold even if members are reordered; All, 3, covers every kind
    /// listed.
    /// </summary>
    [DataContract]
    public enum DeviceType
    {
        [EnumMember]
        Phone = 0,
        [EnumMember]
        Wearable = 1,
        [EnumMember]
        Others = 2,
        [EnumMember]
        All = 3,
        [EnumMember]
        Tablet = 4,
        [EnumMember]
        PC = 5,
        /// <summary>
        /// Session-info name of a phone; outside both contracts, so Phone is what gets written.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        TYPE_VALNORIA_V2 = Phone,
    }
}
