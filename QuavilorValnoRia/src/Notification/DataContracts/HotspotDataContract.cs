/*
 * Hotspot details exchanged with the phone, every value a string under an upper-case JSON name.
 */
using Quavilor.Foundation.Diagnostics;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class HotspotDataContract
    {
        /// <summary>
        /// Distinct from FlowMessage.Result; this result sits inside the hotspot section of the
        /// body.
        /// </summary>
        [DataMember(Name = "RESULT")]
        public string Result { get; set; }

        [DataMember(Name = "HOTSPOT_SUPPORT")]
        public string HotspotSupport { get; set; }

        [DataMember(Name = "HOTSPOT_STATUS")]
        public string HotspotStatus { get; set; }

        [DataMember(Name = "HOTSPOT_SSID")]
        public string HotSpotSSID { get; set; }

        [DataMember(Name = "HOTSPOT_PW")]
        public string HotSpotPassword { get; set; }

        [DataMember(Name = "HOTSPOT_MAC_ADDR")]
        public string HotSpotMacAddr { get; set; }
    }
}
