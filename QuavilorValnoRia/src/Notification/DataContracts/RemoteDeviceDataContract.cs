/*
 * Identifies a device by MAC address and device ID; the handshake and auth builders fill it with
 * local values.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class RemoteDeviceDataContract
    {
        [DataMember(Name = "MACAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "deviceID")]
        public string DeviceId { get; set; }
    }
}
