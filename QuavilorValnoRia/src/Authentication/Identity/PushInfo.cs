using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Data class for storing push information received during authentication processing on the companion device.
    /// </summary>
    [DataContract]
    public sealed class PushInfo
    {
        /// <summary>
        /// Device Id.
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>
        /// SMP push token.
        /// </summary>
        [DataMember]
        public string SmpPushToken { get; set; }

        /// <summary>
        /// SMP push token type.
        /// </summary>
        [DataMember]
        public SMPTokenType SmpPushTokenType { get; set; }

        /// <summary>
        /// Firebase Cloud Messaging server key.
        /// </summary>
        [DataMember]
        public string FcmServerKey { get; set; }

        /// <summary>
        /// SPP secret.
        /// </summary>
        [DataMember]
        public string SppSecret { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        public PushInfo(string deviceId)
        {
            // DataContract deserialization skips this constructor, so these nulls apply only to
            // objects built in code. SmpPushTokenType keeps its enum default until set.
            DeviceId = deviceId;
            SmpPushToken = null;
            FcmServerKey = null;
            SppSecret = null;
        }
    }
}
