/*
 * Describes a dropped connection: the local and remote host names plus a DisconnectionReason, all
 * set only in the constructor.
 */
using Windows.Networking;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public enum DisconnectionReason
    {
        /// <summary>
        /// First member, value 0, so a default DisconnectionReason reads as Unkown.
        /// </summary>
        Unkown,
        AccessDenied,
        NoService,
        ConnectException,
        NormalDisconnection,
        Unpaired,
        NotPaired,
        PairingBleFailed,
        Others,
        ServerError
    }

    public sealed class DisconnectedEventArgs
    {
        public HostName LocalHostName { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public DisconnectionReason Reason { get; private set; }

        public DisconnectedEventArgs(HostName localHostName, HostName remoteHostName, DisconnectionReason reason)
        {
            this.LocalHostName = localHostName;
            this.RemoteHostName = remoteHostName;
            this.Reason = reason;
        }
    }
}
