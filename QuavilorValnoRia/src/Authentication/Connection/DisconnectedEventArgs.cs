/*
 * Payload for a disconnection, holding the local and remote host names plus a DisconnectionReason;
 * all three are set once in the constructor and have private setters.
 */
using Windows.Networking;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class DisconnectedEventArgs
    {
        public HostName LocalHostName { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public DisconnectionReason Reason { get; private set; }

        public DisconnectedEventArgs(HostName localHostName, HostName remoteHostName, DisconnectionReason reason)
        {
            LocalHostName = localHostName;
            RemoteHostName = remoteHostName;
            Reason = reason;
        }
    }
}
