/*
 * Holds the device id, name, remote address, connection kind and two port numbers that describe
 * one connection. DataContract serialization writes every one of these and leaves out the
 * DeviceInformation object.
 */
using Quavilor.Foundation.Diagnostics;
using System.Runtime.Serialization;
using Windows.Devices.Enumeration;
using Windows.Networking.Connectivity;

namespace Quavilor.ValnoRia.Connection
{
    [DataContract]
    public partial class ConnectionInformation
    {
        [DataMember]
        public string DeviceId { get; set; }
        [DataMember]
        public string DeviceName { get; set; }
        [DataMember]
        public string RemoteAddress { get; set; }
        [DataMember]
        public ConnectionKind ConnectionKind { get; set; }
        [DataMember]
        public int PortNumber { get; set; }
        [DataMember]
        public int NotificationPortNumber { get; set; }
        /// <summary>
        /// Excluded from serialization, so after deserialization this property is null until it is
        /// assigned again.
        /// </summary>
        [IgnoreDataMember]
        public DeviceInformation DeviceInformation { get; set; }

        /// <summary>
        /// Stores each argument unchanged without validation, so null strings and zero or negative
        /// ports are kept as given.
        /// </summary>
        public ConnectionInformation(string deviceId, string deviceName,
            string remoteAddress, ConnectionKind connectionKind,
            int portNumber, int notificationPortNumber, DeviceInformation deviceInformation = null)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            RemoteAddress = remoteAddress;
            ConnectionKind = connectionKind;
            DeviceInformation = deviceInformation;
            PortNumber = portNumber;
            NotificationPortNumber = notificationPortNumber;
        }

        /// <summary>
        /// Without ports: both port numbers are 0 and DeviceInformation is null.
        /// </summary>
        public ConnectionInformation(string deviceId, string deviceName,
            string remoteAddress, ConnectionKind connectionKind)
            : this(deviceId, deviceName, remoteAddress, connectionKind, 0, 0)
        {
        }
    }
}
