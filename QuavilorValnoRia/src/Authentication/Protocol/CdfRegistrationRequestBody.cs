/*
 * Holds the fields for a registration request. The public key and the challenge arrive as bytes
 * and are stored as Base64. The RFCOMM service id, the manufacturer and the PIN flag are stored as
 * given. The device name is read from the local device at construction time.
 */
using System;
using System.Runtime.Serialization;
using Quavilor.Security.ExchangeActiveSyncProvisioning;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed partial class CdfRegistrationRequestBody : IRequestBodyPacket
    {
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        [DataMember(Name = "rfcommServiceId")]
        public string RfcommServiceId { get; set; }

        [DataMember(Name = "manufacturerType")]
        public ManufacturerType ManufacturerType { get; set; }

        [DataMember(Name = "isPinAvailable")]
        public bool IsPinAvailable { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        public CdfRegistrationRequestBody(byte[] publicKey, byte[] challenge, string rfcommServiceId, ManufacturerType manufacturerType, bool isPinAvailable)
        {
            // Both arrays must be non-null, because Convert.ToBase64String throws
            // ArgumentNullException otherwise.
            this.PublicKey = Convert.ToBase64String(publicKey);
            this.Challenge = Convert.ToBase64String(challenge);
            this.RfcommServiceId = rfcommServiceId;
            this.ManufacturerType = manufacturerType;
            this.IsPinAvailable = isPinAvailable;
            // The name is captured once here, so a later rename of the local device does not reach
            // an already built body.
            this.DeviceName = LocalDeviceInformation.GetLocalDeviceName();
        }
    }
}
