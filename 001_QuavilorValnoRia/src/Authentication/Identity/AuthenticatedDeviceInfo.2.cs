using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    [DataContract]
    public class AuthenticatedDeviceInfo
    {
        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string LocalAddress { get; set; }

        [DataMember]
        public string RemoteAddress { get; set; }

        /// <summary>
        /// The session key is serialized with the rest of the object, so it is persisted wherever
        /// this object is stored.
        /// </summary>
        [DataMember]
        public byte[] SessionKey { get; set; }

        [DataMember]
        public long AuthenticatedTicks { get; set; }

        public AuthenticatedDeviceInfo(string deviceId, string localAddress, string remoteAddress, byte[] sessionKey)
        {
            DeviceId = deviceId;
            LocalAddress = localAddress;
            RemoteAddress = remoteAddress;
            SessionKey = sessionKey;
            // Stamps local time in ticks at construction; deserialized instances keep the stored
            // value instead, because the data contract serializer does not run this constructor.
            AuthenticatedTicks = DateTime.Now.Ticks;
        }
    }
}
