/*
 * Carries bytes received from a remote host, together with the local and remote host names, all
 * set in the constructor.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class ReceivedEventArgs
    {
        public HostName LocalHostName { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public byte[] ReceivedData { get; private set; }

        /// <summary>
        /// ReadOnlyArray marks the array as input-only for Windows Runtime; the reference is
        /// stored, so later changes by the caller show through ReceivedData.
        /// </summary>
        public ReceivedEventArgs(HostName localHostName, HostName remoteHostName, [ReadOnlyArray()] byte[] receivedData)
        {
            this.LocalHostName = localHostName;
            this.RemoteHostName = remoteHostName;
            this.ReceivedData = receivedData;
        }
    }
}
