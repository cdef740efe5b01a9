/*
 * Carries authentication configuration for data contract serialization. It holds two MAC address
 * strings and four availability flags, each bound to its own serialized member name.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract()]
    public class AuthConfigInfoDataContract
    {
        /// <summary>
        /// The wire name is "MACAddress", not the property name, so renaming the property leaves
        /// the serialized form unchanged.
        /// </summary>
        [DataMember(Name = "MACAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "isGearAvailable")]
        public bool IsGearAvailable { get; set; }

        [DataMember(Name = "GearMACAddress")]
        public string GearMACAddress { get; set; }

        [DataMember(Name = "isBioAuthAvailable")]
        public bool IsBioAuthAvailable { get; set; }

        [DataMember(Name = "isDynamicLockAvailable")]
        public bool IsDynamicLockAvailable { get; set; }

        [DataMember(Name = "isGearPopupNeed")]
        public bool IsGearPopupNeed { get; set; }

    }
}
