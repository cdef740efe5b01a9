/*
 * Holds the id, connection kind and platform DeviceInformationUpdate for a watched device. Values
 * of this type are the payload of the Updated and Removed watcher events, and they cannot change
 * after construction.
 */
using Windows.Devices.Enumeration;

namespace Quavilor.ValnoRia.Connection
{
    public class ConnectionInformationUpdate
    {
        public string Id { get; private set; }
        public DeviceInformationUpdate DeviceInformation { get; private set; }
        public ConnectionKind ConnectionKind { get; private set; }

        /// <summary>
        /// No argument is checked. Null values are stored as given.
        /// </summary>
        public ConnectionInformationUpdate(string id, ConnectionKind connectionKind, DeviceInformationUpdate deviceInformation)
        {
            Id = id;
            ConnectionKind = connectionKind;
            DeviceInformation = deviceInformation;
        }
    }
}
