/*
 * Payload for received data, carrying the local and remote host names and the raw bytes.
 * ReadOnlyArray tells Windows Runtime callers that the array is only read on the way in. The
 * constructor stores it in ReceivedData as given.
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

        public ReceivedEventArgs(HostName localHostName, HostName remoteHostName, [ReadOnlyArray] byte[] receivedData)
        {
            LocalHostName = localHostName;
            RemoteHostName = remoteHostName;
            ReceivedData = receivedData;
        }
    }
}
