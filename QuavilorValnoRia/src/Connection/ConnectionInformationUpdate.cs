/*
 * Carries an id, a connection kind and a DeviceInformationUpdate for a changed device. All three
 * are fixed at construction through private setters and are stored without checks.
 */
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Enumeration;

namespace Quavilor.ValnoRia.Connection
{
    public class ConnectionInformationUpdate
    {
        public string Id { get; private set; }
        public DeviceInformationUpdate DeviceInformation { get; private set; }
        public ConnectionKind ConnectionKind { get; private set; }

        public ConnectionInformationUpdate(string id, ConnectionKind connectionKind,
            DeviceInformationUpdate deviceInformation)
        {
            Id = id;
            ConnectionKind = connectionKind;
            DeviceInformation = deviceInformation;
        }
    }
}
