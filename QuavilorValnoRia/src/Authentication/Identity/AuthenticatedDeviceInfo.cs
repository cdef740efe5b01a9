/*
 * Holds the record of a device that finished authentication, with its id, both addresses, session
 * key and kind, as a data contract so it can be serialized and stored; the constructor also stamps
 * the moment of authentication.
 */
using Quavilor.ValnoRia.Authentication.Protocol;
using System;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    [System.Runtime.Serialization.DataContract]
    public partial class AuthenticatedDeviceInfo
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string DeviceId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string LocalAddress { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string RemoteAddress { get; set; }

        /// <summary>
        /// The constructor stores the caller's array reference, so later changes to that array show
        /// up here.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public byte[] SessionKey { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public DeviceKind DeviceType { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public long AuthenticatedTicks { get; set; }

        public AuthenticatedDeviceInfo(string deviceId, string localAddress, string remoteAddress, byte[] sessionKey, DeviceKind deviceType)
        {
            this.DeviceId = deviceId;
            this.LocalAddress = localAddress;
            this.RemoteAddress = remoteAddress;
            this.SessionKey = sessionKey;
            // DateTime.Now is local time, so the stamp is in local 100-nanosecond ticks rather
            // than UTC.
            this.AuthenticatedTicks = DateTime.Now.Ticks;
            this.DeviceType = deviceType;
        }
    }

}
