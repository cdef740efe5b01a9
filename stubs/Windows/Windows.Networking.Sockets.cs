// Stand-in for the Windows Runtime namespace Windows.Networking.Sockets (stream and datagram sockets over System.Net.Sockets; RFCOMM over loopback TCP).
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket = 0,
        BluetoothEncryptionAllowNullAuthentication = 3,
        BluetoothEncryptionWithAuthentication = 4,
    }

    /// <summary>
    /// Where the Bluetooth RFCOMM stand-in goes: 127.0.0.1 at the TCP port of the environment variable
    /// QUAVILOR_RFCOMM_PORT, so a test can play the phone (listening for the PC, or connecting to it).
    /// </summary>
    internal static class Rfcomm
    {
        internal const string PortVariable = "QUAVILOR_RFCOMM_PORT";
        internal const string RemoteVariable = "QUAVILOR_RFCOMM_REMOTE";

        /// <summary>
        /// The Bluetooth host of the device that connects to an RFCOMM listener: the address ("AA:BB:CC:DD:EE:FF") of
        /// the environment variable QUAVILOR_RFCOMM_REMOTE, or null when it is not set.
        /// </summary>
        public static HostName RemoteHost
        {
            get
            {
                var text = Environment.GetEnvironmentVariable(RemoteVariable);
                return string.IsNullOrEmpty(text) ? null : new HostName("(" + text + ")");
            }
        }

        public static IPEndPoint EndPoint
        {
            get
            {
                int port;
                var text = Environment.GetEnvironmentVariable(PortVariable);
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                {
                    throw new SocketException((int)SocketError.HostUnreachable);
                }
                return new IPEndPoint(IPAddress.Loopback, port);
            }
        }

        public static bool IsRfcommService(string serviceName, SocketProtectionLevel level)
        {
            Guid id;
            return level == SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication
                || level == SocketProtectionLevel.BluetoothEncryptionWithAuthentication
                || (!string.IsNullOrEmpty(serviceName) && Guid.TryParse(serviceName, out id));
        }
    }

    internal static class Endpoints
    {
        /// <summary>
        /// Only a decimal port is accepted; Windows also resolves a named service such as "http" to
        /// its port.
        /// </summary>
        public static int Port(string serviceName)
        {
            int port;
            if (!int.TryParse(serviceName, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65535)
            {
                throw new ArgumentException("The service name is not a port number: " + serviceName);
            }
            return port;
        }

        public static async Task<IPAddress[]> Resolve(HostName host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host.RawName, out address)) return new[] { address };
            return await Dns.GetHostAddressesAsync(host.RawName).ConfigureAwait(false);
        }

        public static HostName Host(EndPoint endPoint) => new HostName(((IPEndPoint)endPoint).Address.ToString());
    }

    public sealed class StreamSocketInformation
    {
        internal HostName LocalAddressValue;
        internal HostName RemoteHostNameValue;

        public HostName LocalAddress => LocalAddressValue;

        public HostName RemoteHostName => RemoteHostNameValue;
    }

    /// <summary>A TCP connection; a Bluetooth host name connects to the RFCOMM stand-in on loopback.</summary>
    public sealed class StreamSocket : IDisposable
    {
        private TcpClient _client;
        private TcpClient _connecting;
        private StreamAdapter _stream;
        private CancellationTokenSource _io = new CancellationTokenSource();
        private int _disposed;

        public StreamSocket()
        {
        }

        internal StreamSocket(TcpClient accepted, HostName remoteHost)
        {
            Attach(accepted, remoteHost);
        }

        public StreamSocketInformation Information { get; } = new StreamSocketInformation();

        public IInputStream InputStream => _stream ?? throw new InvalidOperationException("The socket is not connected.");

        public IOutputStream OutputStream => _stream ?? throw new InvalidOperationException("The socket is not connected.");

        private void Attach(TcpClient client, HostName remoteHost)
        {
            _client = client;
            _stream = new StreamAdapter(client.GetStream(), false, () => Volatile.Read(ref _io).Token);
            var local = client.Client.LocalEndPoint;
            var remote = client.Client.RemoteEndPoint;
            Information.LocalAddressValue = Endpoints.Host(local);
            Information.RemoteHostNameValue = remoteHost ?? Endpoints.Host(remote);
        }

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
            => ConnectAsync(remoteHostName, remoteServiceName, SocketProtectionLevel.PlainSocket);

        /// <summary>
        /// No TLS or Bluetooth encryption is negotiated: protectionLevel is ignored, and only the
        /// host type selects the RFCOMM loopback path.
        /// </summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            if (remoteHostName == null) throw new ArgumentNullException(nameof(remoteHostName));
            return AsyncInfo.Run(async ct =>
            {
                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(StreamSocket));
                var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                _connecting = client;
                using (ct.Register(() => client.Close()))
                {
                    try
                    {
                        if (remoteHostName.Type == HostNameType.Bluetooth)
                        {
                            var endPoint = Rfcomm.EndPoint;
                            await client.ConnectAsync(endPoint.Address, endPoint.Port).ConfigureAwait(false);
                        }
                        else
                        {
                            var addresses = await Endpoints.Resolve(remoteHostName).ConfigureAwait(false);
                            var port = Endpoints.Port(remoteServiceName);
                            if (addresses.Length > 0 && addresses[0].AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                client.Close();
                                client = new TcpClient(AddressFamily.InterNetworkV6) { NoDelay = true };
                                _connecting = client;
                                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(StreamSocket));
                            }
                            await client.ConnectAsync(addresses, port).ConfigureAwait(false);
                        }
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    finally
                    {
                        _connecting = null;
                    }
                }
                if (Volatile.Read(ref _disposed) != 0)
                {
                    client.Close();
                    throw new ObjectDisposedException(nameof(StreamSocket));
                }
                Attach(client, remoteHostName);
            });
        }

        /// <summary>Ends the reads and writes in progress as canceled; the socket stays open.</summary>
        public IAsyncAction CancelIOAsync()
        {
            return AsyncInfo.Run(ct =>
            {
                Interlocked.Exchange(ref _io, new CancellationTokenSource()).Cancel();
                return Task.CompletedTask;
            });
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // A connect in progress is aborted.
            try { _connecting?.Close(); } catch (Exception) { }
            try { _client?.Close(); } catch (Exception) { }
        }
    }

    public sealed class StreamSocketListenerInformation
    {
        internal string LocalPortValue = string.Empty;

        public string LocalPort => LocalPortValue;
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        internal StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
        {
            Socket = socket;
        }

        public StreamSocket Socket { get; }
    }

    /// <summary>
    /// Listens for TCP connections; a Bluetooth service name (a service id, or a Bluetooth protection level) listens
    /// on the RFCOMM stand-in's loopback port.
    /// </summary>
    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener _listener;
        private int _disposed;

        public StreamSocketListenerInformation Information { get; } = new StreamSocketListenerInformation();

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        public IAsyncAction BindServiceNameAsync(string localServiceName)
            => BindServiceNameAsync(localServiceName, SocketProtectionLevel.PlainSocket);

        public IAsyncAction BindServiceNameAsync(string localServiceName, SocketProtectionLevel protectionLevel)
        {
            return AsyncInfo.Run(ct =>
            {
                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(StreamSocketListener));
                if (_listener != null) throw new InvalidOperationException("The listener is already bound.");
                // IPAddress.Any listens on IPv4 only, where the Windows listener accepts both IPv4
                // and IPv6.
                var endPoint = Rfcomm.IsRfcommService(localServiceName, protectionLevel)
                    ? Rfcomm.EndPoint
                    : new IPEndPoint(IPAddress.Any, string.IsNullOrEmpty(localServiceName) ? 0 : Endpoints.Port(localServiceName));
                var listener = new TcpListener(endPoint);
                // A port closed a moment ago (its connections still winding down) can be listened on again.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                _listener = listener;
                Information.LocalPortValue = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
                var isRfcomm = Rfcomm.IsRfcommService(localServiceName, protectionLevel);
                Task.Run(() => AcceptLoop(listener, isRfcomm));
                return Task.CompletedTask;
            });
        }

        private async Task AcceptLoop(TcpListener listener, bool isRfcomm)
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    continue;
                }
                client.NoDelay = true;
                var socket = new StreamSocket(client, isRfcomm ? Rfcomm.RemoteHost : null);
                try
                {
                    ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs(socket));
                }
                catch (Exception)
                {
                    // An exception of a handler does not stop the listener.
                }
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _listener?.Stop(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Only RemoteAddress is given; the Windows arguments also carry RemotePort and LocalAddress.
    /// </summary>
    public sealed class DatagramSocketMessageReceivedEventArgs
    {
        private readonly byte[] _data;

        internal DatagramSocketMessageReceivedEventArgs(byte[] data, IPEndPoint remote)
        {
            _data = data;
            RemoteAddress = new HostName(remote.Address.ToString());
        }

        public HostName RemoteAddress { get; }

        /// <summary>A reader holding the whole datagram.</summary>
        public DataReader GetDataReader() => DataReader.Loaded(_data);
    }

    /// <summary>Sends each stored buffer as one datagram to a fixed endpoint.</summary>
    internal sealed class DatagramOutputStream : IOutputStream
    {
        private readonly UdpClient _client;
        private readonly IPEndPoint _remote;

        public DatagramOutputStream(UdpClient client, IPEndPoint remote)
        {
            _client = client;
            _remote = remote;
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            var bytes = Windows.Storage.Streams.Buffer.Of(buffer).CopyBytes();
            return AsyncInfo.RunWithProgress<uint, uint>(async ct =>
            {
                if (_remote == null) await _client.SendAsync(bytes, bytes.Length).ConfigureAwait(false);
                else await _client.SendAsync(bytes, bytes.Length, _remote).ConfigureAwait(false);
                return (uint)bytes.Length;
            });
        }

        public IAsyncOperation<bool> FlushAsync() => AsyncInfo.FromResult(true);

        public void Dispose()
        {
        }
    }

    /// <summary>A UDP socket over UdpClient; received datagrams raise MessageReceived.</summary>
    public sealed class DatagramSocket : IDisposable
    {
        private readonly object _lock = new object();
        private UdpClient _client;
        private int _disposed;

        public event TypedEventHandler<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        private UdpClient Client(int localPort)
        {
            lock (_lock)
            {
                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(DatagramSocket));
                if (_client != null) return _client;
                // The socket is IPv4 only, so IPv6 hosts can be neither sent to nor heard from,
                // unlike the dual-stack Windows DatagramSocket.
                var client = new UdpClient(AddressFamily.InterNetwork);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.EnableBroadcast = true;
                client.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
                _client = client;
                Task.Run(() => ReceiveLoop(client));
                return client;
            }
        }

        private async Task ReceiveLoop(UdpClient client)
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    continue;
                }
                try
                {
                    MessageReceived?.Invoke(this, new DatagramSocketMessageReceivedEventArgs(result.Buffer, result.RemoteEndPoint));
                }
                catch (Exception)
                {
                    // An exception of a handler does not stop the socket.
                }
            }
        }

        public IAsyncAction BindServiceNameAsync(string localServiceName)
        {
            return AsyncInfo.Run(ct =>
            {
                Client(string.IsNullOrEmpty(localServiceName) ? 0 : Endpoints.Port(localServiceName));
                return Task.CompletedTask;
            });
        }

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(async ct =>
            {
                var addresses = await Endpoints.Resolve(remoteHostName).ConfigureAwait(false);
                var client = Client(0);
                client.Connect(new IPEndPoint(addresses[0], Endpoints.Port(remoteServiceName)));
            });
        }

        public IAsyncOperation<IOutputStream> GetOutputStreamAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(async ct =>
            {
                var addresses = await Endpoints.Resolve(remoteHostName).ConfigureAwait(false);
                var client = Client(0);
                if (client.Client.Connected) return (IOutputStream)new DatagramOutputStream(client, null);
                return (IOutputStream)new DatagramOutputStream(client, new IPEndPoint(addresses[0], Endpoints.Port(remoteServiceName)));
            });
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (_lock)
            {
                try { _client?.Close(); } catch (Exception) { }
            }
        }
    }
}
