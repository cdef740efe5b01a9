/*
 * Adds a DeviceType property to ConnectionInformation, marked with DataMember. It also adds a
 * constructor that fills the identity, address, type, kind, port and optional platform
 * DeviceInformation values in a single call.
 */
using System.Runtime.Serialization;
using Windows.Devices.Enumeration;

namespace Quavilor.ValnoRia.Connection
{
    public partial class ConnectionInformation
    {
        [DataMember]
        public ConnectionDeviceType DeviceType { get; set; }

        /// <summary>
        /// The constructor only assigns values. Null strings and any port numbers are stored as
        /// passed, and deviceInformation is null unless it is given.
        /// </summary>
        public ConnectionInformation(string deviceId, string deviceName, string remoteAddress,
            ConnectionDeviceType deviceType, ConnectionKind connectionKind, int portNumber, int notificationPortNumber, DeviceInformation deviceInformation = null)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            RemoteAddress = remoteAddress;
            DeviceType = deviceType;
            ConnectionKind = connectionKind;
            DeviceInformation = deviceInformation;
            PortNumber = portNumber;
            NotificationPortNumber = notificationPortNumber;
        }
    }
}
