// Stand-in for the Windows Runtime namespace Windows.Networking (host names and endpoint pairs).
using System;
using System.Net;
using Windows.Networking.Connectivity;

namespace Windows.Networking
{
    public enum HostNameType
    {
        DomainName = 0,
        Ipv4 = 1,
        Ipv6 = 2,
        Bluetooth = 3,
    }

    /// <summary>
    /// A host: an IPv4/IPv6 address, a domain name, or a Bluetooth address written as "(AA:BB:CC:DD:EE:FF)".
    /// Bluetooth hosts are reached over the loopback stand-in of the RFCOMM sockets.
    /// </summary>
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) throw new ArgumentException("The host name is empty.", nameof(hostName));
            RawName = hostName;
            IPAddress address;
            if (hostName.StartsWith("(") && hostName.EndsWith(")"))
            {
                Type = HostNameType.Bluetooth;
            }
            else if (IPAddress.TryParse(hostName, out address))
            {
                Type = address.AddressFamily == global::System.Net.Sockets.AddressFamily.InterNetworkV6 ? HostNameType.Ipv6 : HostNameType.Ipv4;
            }
            else
            {
                Type = HostNameType.DomainName;
            }
        }

        internal HostName(string hostName, IPInformation ipInformation) : this(hostName)
        {
            IPInformation = ipInformation;
        }

        internal string RawName { get; }

        public string DisplayName => RawName;

        public HostNameType Type { get; }

        public IPInformation IPInformation { get; }

        public override string ToString() => RawName;
    }

    public sealed class EndpointPair
    {
        internal EndpointPair(HostName localHostName, HostName remoteHostName)
        {
            LocalHostName = localHostName;
            RemoteHostName = remoteHostName;
        }

        public HostName LocalHostName { get; set; }

        public HostName RemoteHostName { get; set; }
    }
}
