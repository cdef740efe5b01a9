// Stand-in for the Windows Runtime namespace Windows.Networking.Connectivity (network information over System.Net.NetworkInformation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    /// <summary>
    /// Windows also has ConstrainedInternetAccess (2); this stub never reports it.
    /// </summary>
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        InternetAccess = 3,
    }

    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(NetworkInterface nic)
        {
            Interface = nic;
            // The interface id is a GUID on Windows; elsewhere it is a name, turned into a stable GUID here.
            Guid id;
            if (!Guid.TryParse(nic.Id, out id))
            {
                using (var md5 = MD5.Create()) id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(nic.Id)));
            }
            NetworkAdapterId = id;
        }

        internal NetworkInterface Interface { get; }

        public Guid NetworkAdapterId { get; }

        /// <summary>The IANA interface type (the values of NetworkInterfaceType are the IANA numbers).</summary>
        public uint IanaInterfaceType => (uint)Interface.NetworkInterfaceType;
    }

    public sealed class IPInformation
    {
        internal IPInformation(NetworkAdapter adapter, byte? prefixLength)
        {
            NetworkAdapter = adapter;
            PrefixLength = prefixLength;
        }

        public NetworkAdapter NetworkAdapter { get; }

        public byte? PrefixLength { get; }
    }

    public sealed class ConnectionProfileFilter
    {
        public bool IsConnected { get; set; }
    }

    /// <summary>A network interface that is up; its connectivity is judged from its addresses and gateways.</summary>
    public sealed class ConnectionProfile
    {
        internal ConnectionProfile(NetworkInterface nic)
        {
            NetworkAdapter = new NetworkAdapter(nic);
        }

        public string ProfileName => NetworkAdapter.Interface.Name;

        public NetworkAdapter NetworkAdapter { get; }

        public bool IsWlanConnectionProfile => NetworkAdapter.Interface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            var nic = NetworkAdapter.Interface;
            if (nic.OperationalStatus != OperationalStatus.Up) return NetworkConnectivityLevel.None;
            var properties = nic.GetIPProperties();
            // Any gateway counts as InternetAccess here, with no check that the internet is
            // reachable, whereas Windows judges the level from its own connectivity checks.
            if (NetworkInformation.HasGateway(properties)) return NetworkConnectivityLevel.InternetAccess;
            return properties.UnicastAddresses.Count > 0 ? NetworkConnectivityLevel.LocalAccess : NetworkConnectivityLevel.None;
        }
    }

    public static class NetworkInformation
    {
        private static NetworkStatusChangedEventHandler _networkStatusChanged;
        private static bool _hooked;

        /// <summary>Raised when the machine's addresses or network availability change.</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add
            {
                lock (typeof(NetworkInformation))
                {
                    _networkStatusChanged += value;
                    if (_hooked) return;
                    try
                    {
                        NetworkChange.NetworkAddressChanged += (s, e) => Raise();
                        NetworkChange.NetworkAvailabilityChanged += (s, e) => Raise();
                        _hooked = true;
                    }
                    catch (Exception)
                    {
                        // No change notification on this platform; the handlers stay registered.
                    }
                }
            }
            remove
            {
                lock (typeof(NetworkInformation)) _networkStatusChanged -= value;
            }
        }

        private static void Raise()
        {
            NetworkStatusChangedEventHandler handler;
            lock (typeof(NetworkInformation)) handler = _networkStatusChanged;
            handler?.Invoke(null);
        }

        internal static bool HasGateway(IPInterfaceProperties properties)
        {
            try
            {
                return properties.GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IEnumerable<NetworkInterface> UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        public static IReadOnlyList<HostName> GetHostNames()
        {
            var result = new List<HostName>();
            foreach (var nic in UpInterfaces())
            {
                var adapter = new NetworkAdapter(nic);
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6) continue;
                    var text = address.ToString();
                    var percent = text.IndexOf('%');
                    if (percent >= 0) text = text.Substring(0, percent);
                    result.Add(new HostName(text, new IPInformation(adapter, PrefixLength(unicast))));
                }
            }
            var machine = Dns.GetHostName();
            result.Add(new HostName(machine));
            result.Add(new HostName(machine + ".local"));
            return result;
        }

        private const string KernelIPv6Table = "/proc/net/if_inet6";

        /// <summary>
        /// The prefix length of an address: from the IPv4 mask, or for IPv6 from the kernel's address table where there
        /// is one, else as the platform gives it.
        /// </summary>
        private static byte? PrefixLength(UnicastIPAddressInformation unicast)
        {
            try
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    var mask = unicast.IPv4Mask;
                    if (mask != null && !mask.Equals(IPAddress.Any))
                    {
                        return (byte)mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
                    }
                }
                else if (global::System.IO.File.Exists(KernelIPv6Table))
                {
                    var hex = string.Concat(unicast.Address.GetAddressBytes().Select(b => b.ToString("x2")));
                    foreach (var line in global::System.IO.File.ReadAllLines(KernelIPv6Table))
                    {
                        var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length > 2 && fields[0] == hex) return Convert.ToByte(fields[2], 16);
                    }
                    return null;
                }
                var prefix = unicast.PrefixLength;
                return prefix > 0 ? (byte)prefix : (byte?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The profile of the first interface that is up with a gateway, or null.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var nic = UpInterfaces().FirstOrDefault(n => HasGateway(n.GetIPProperties()));
            return nic == null ? null : new ConnectionProfile(nic);
        }

        public static IAsyncOperation<IReadOnlyList<ConnectionProfile>> FindConnectionProfilesAsync(ConnectionProfileFilter pProfileFilter)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                IReadOnlyList<ConnectionProfile> profiles = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(n => !pProfileFilter.IsConnected || n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => new ConnectionProfile(n))
                    .ToList();
                return profiles;
            }));
        }
    }
}
