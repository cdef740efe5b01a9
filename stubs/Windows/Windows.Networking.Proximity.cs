// Stand-in for the Windows Runtime namespace Windows.Networking.Proximity (the peer discovery types: none, as there is no proximity radio).
using System;

namespace Windows.Networking.Proximity
{
    [Flags]
    public enum PeerDiscoveryTypes
    {
        None = 0,
        Browse = 1,
    }

    public static class PeerFinder
    {
        /// <summary>The discovery types the machine supports: none unless a test sets them.</summary>
        public static PeerDiscoveryTypes SupportedDiscoveryTypes { get; set; } = PeerDiscoveryTypes.None;
    }
}
