/*
 * Registration response contract. It holds the peer's public key and challenge as Base64 text,
 * along with capability flags, the companion's name and numeric Bluetooth address, and the
 * biometric settings. The byte accessors decode the Base64 text each time they are read.
 */
using Quavilor.Data.Json;
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed partial class CdfRegistrationResponseBody
    {
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }

        /// <summary>
        /// Decodes the Base64 text on every access and throws if PublicKey is null or not valid
        /// Base64.
        /// </summary>
        public byte[] PublicKeyBytes
        {
            get
            {
                return Convert.FromBase64String(this.PublicKey);
            }
        }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        /// <summary>
        /// Has the same decoding and exception behaviour as PublicKeyBytes.
        /// </summary>
        public byte[] ChallengeBytes
        {
            get
            {
                return Convert.FromBase64String(this.Challenge);
            }
        }

        [DataMember(Name = "isQuavilorPassSupported")]
        public bool IsQuavilorPassSupported { get; set; }

        [DataMember(Name = "isLegacyFingerAvailable")]
        public bool IsLegacyFingerAvailable { get; set; }

        [DataMember(Name = "companionName")]
        public string CompanionName { get; set; }

        /// <summary>
        /// The address is a numeric ulong here, whereas the packet headers carry it as a formatted
        /// string.
        /// </summary>
        [DataMember(Name = "companionBluetoothAddress")]
        public ulong CompanionBluetoothAddress { get; set; }

        /// <summary>
        /// 연동할 피어의 지원 인증 방식.
        /// </summary>
        [DataMember(Name = "supportedBioAuthType")]
        public SupportedBioAuthType SupportedBioAuthType { get; set; } = SupportedBioAuthType.BIO_AUTH_TYPE_NONE;

        /// <summary>
        /// 페어링된 핸드폰의 지문인식 센서 유형을 확인하기 위한 값.
        /// </summary>
        [DataMember(Name = "fingerSensorPosition")]
        public FingerSensorPosition FingerSensorPosition { get; set; } = FingerSensorPosition.SEM_SENSOR_POSITION_HOMEKEY;
    }
}
