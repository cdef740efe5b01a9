/*
 * Immutable payload holding the local and remote host names for a connection event, both set once
 * in the constructor.
 */
using Windows.Networking;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class ConnectedEventArgs
    {
        public HostName LocalHostName { get; private set; }

        public HostName RemoteHostName { get; private set; }

        public ConnectedEventArgs(HostName localHostName, HostName remoteHostName)
        {
            LocalHostName = localHostName;
            RemoteHostName = remoteHostName;
        }
    }
}
