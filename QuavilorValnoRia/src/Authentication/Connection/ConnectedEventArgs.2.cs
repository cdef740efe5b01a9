/*
 * Carries the local and remote host names of a connection that has just been made; both are set
 * only in the constructor.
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
            this.LocalHostName = localHostName;
            this.RemoteHostName = remoteHostName;
        }
    }
}
