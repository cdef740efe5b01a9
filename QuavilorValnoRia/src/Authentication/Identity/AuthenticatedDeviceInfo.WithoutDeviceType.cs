/*
 * Constructor that records a device's id, local and remote addresses and session key, and stamps
 * when it was authenticated.
 */
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public partial class AuthenticatedDeviceInfo
    {
        public AuthenticatedDeviceInfo(string deviceId, string localAddress, string remoteAddress, byte[] sessionKey)
        {
            DeviceId = deviceId;
            LocalAddress = localAddress;
            RemoteAddress = remoteAddress;
            SessionKey = sessionKey;
            // DateTime.Now is local time, so the stored ticks shift with the machine's time zone.
            AuthenticatedTicks = DateTime.Now.Ticks;
        }
    }
}
