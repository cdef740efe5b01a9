// Stand-in for the Windows Runtime namespace Windows.Devices.WiFiDirect (Wi-Fi Direct devices: none unless a test adds them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectDeviceSelectorType
    {
        AssociationEndpoint = 1,
    }

    public enum WiFiDirectConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum WiFiDirectPairingProcedure
    {
        GroupOwnerNegotiation = 0,
    }

    public sealed class WiFiDirectConnectionParameters
    {
        public WiFiDirectPairingProcedure PreferredPairingProcedure { get; set; }
    }

    public sealed class WiFiDirectAdvertisementPublisher
    {
    }

    /// <summary>
    /// A connected Wi-Fi Direct device. Devices are those a test adds with <see cref="Add"/> (found by the selector
    /// of <see cref="GetDeviceSelector"/>), each with the local and remote addresses of its link.
    /// </summary>
    public sealed class WiFiDirectDevice : IDisposable
    {
        private static readonly Dictionary<string, EndpointPair> Links = new Dictionary<string, EndpointPair>();
        private static readonly List<WiFiDirectDevice> Connected = new List<WiFiDirectDevice>();

        private readonly EndpointPair _link;

        private WiFiDirectDevice(string deviceId, EndpointPair link)
        {
            DeviceId = deviceId;
            _link = link;
            ConnectionStatus = WiFiDirectConnectionStatus.Connected;
        }

        internal string DeviceId { get; }

        public WiFiDirectConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector(WiFiDirectDeviceSelectorType type)
            => "System.Devices.WiFiDirect.SelectorType:=" + type;

        /// <summary>
        /// Adds a Wi-Fi Direct device; connecting to it gives a link from the local to the remote address. A device
        /// added without addresses is seen but never answers a connect, as a phone out of reach.
        /// </summary>
        public static DeviceInformation Add(string id, string name, string localAddress, string remoteAddress, bool isPaired = true)
        {
            lock (Links) Links[id] = localAddress == null ? null : new EndpointPair(new HostName(localAddress), new HostName(remoteAddress));
            return DeviceInformation.Add(GetDeviceSelector(WiFiDirectDeviceSelectorType.AssociationEndpoint), id, name, null, isPaired, true, DeviceInformationKind.AssociationEndpoint);
        }

        /// <summary>Ends the link of the device with this id (as the phone would), raising ConnectionStatusChanged.</summary>
        public static void Disconnect(string id)
        {
            List<WiFiDirectDevice> connected;
            lock (Links) connected = Connected.Where(d => d.DeviceId == id).ToList();
            foreach (var device in connected) device.Close();
        }

        public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId) => FromIdAsync(deviceId, null);

        /// <summary>Connects to the device of this id; null when there is no such device.</summary>
        public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId, WiFiDirectConnectionParameters connectionParameters)
        {
            return AsyncInfo.Run(ct => Task.Run(async () =>
            {
                EndpointPair link;
                lock (Links)
                {
                    if (deviceId == null || !Links.TryGetValue(deviceId, out link)) return null;
                }
                if (link == null) await Task.Delay(Timeout.Infinite, ct);
                lock (Links)
                {
                    var device = new WiFiDirectDevice(deviceId, link);
                    Connected.Add(device);
                    return device;
                }
            }));
        }

        public IReadOnlyList<EndpointPair> GetConnectionEndpointPairs()
        {
            if (ConnectionStatus != WiFiDirectConnectionStatus.Connected) return new EndpointPair[0];
            return new[] { new EndpointPair(_link.LocalHostName, _link.RemoteHostName) };
        }

        private void Close()
        {
            lock (Links)
            {
                Connected.Remove(this);
                if (ConnectionStatus == WiFiDirectConnectionStatus.Disconnected) return;
                ConnectionStatus = WiFiDirectConnectionStatus.Disconnected;
            }
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            lock (Links)
            {
                Connected.Remove(this);
                ConnectionStatus = WiFiDirectConnectionStatus.Disconnected;
            }
        }
    }
}
