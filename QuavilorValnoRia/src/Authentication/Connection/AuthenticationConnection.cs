/*
 * Keeps one stream-socket link to a peer, opened either outward by Connect or inward when a
 * Bluetooth listener started by ListenBluetoothAsync hands over a socket in OnConnectionReceived,
 * and reports its life cycle through the Connected, Disconnected and Received events. Once a
 * socket is up, Receive loops over incoming frames made of a two-byte tag, a two-byte big-endian
 * length and a payload, and passes each rebuilt frame to Received. SendPacketAsync writes raw
 * bytes through a DataWriter that is created on first use. Socket is replaced or released only
 * under lock(this), in Connect, OnConnectionReceived and Dispose. Dispose clears the connection
 * flags and releases the socket and writer, and callers raise Disconnected after it.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    /// <summary>
    /// AuthenticationConnection class
    /// </summary> 
    public sealed class AuthenticationConnection : ConnectionBase
    {
        /// <summary>
        /// DataWriter
        /// </summary>
        private DataWriter _writer = null;
        /// <summary>
        /// Raised on a fresh connection, and again when Connect is called while already connected.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> Connected = null;
        /// <summary>
        /// Raised with a DisconnectionReason; Dispose itself never raises it, so each teardown path
        /// raises it after calling Dispose.
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> Disconnected = null;
        /// <summary>
        /// Raised from the Receive loop with each whole frame: tag, length bytes and payload.
        /// </summary>
        public event EventHandler<ReceivedEventArgs> Received = null;

        /// <summary>
        /// Set by Dispose and cleared at the start of Connect; Connect checks it after the await,
        /// so a Dispose during connecting makes Connect tear down quietly instead of reporting
        /// success.
        /// </summary>
        private bool _needDisconnect = false;
        public HostName LocalHostName { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public StreamSocket Socket { get; private set; }
        /// <summary>
        /// Set only in Connect, after Connected is raised; Receive uses it to tell a drop right
        /// after connecting from a later one.
        /// </summary>
        public DateTime LastConnectedTime { get; private set; }
        /// <summary>
        /// Holds the pending ConnectAsync so Dispose can cancel it; null when no connect is in
        /// flight.
        /// </summary>
        private IAsyncAction _connectAsyncAction = null;


        /// <summary>
        /// AuthenticationConnection constructor.
        /// </summary> 
        public AuthenticationConnection()
        {
        }

        /// <summary>
        /// Connect to remote device.
        /// </summary>
        /// <param name="hostName">
        /// Remote host name of Host.
        /// </param>
        /// <param name="serviceName">
        /// Service name of Host.
        /// </param>
        /// <param name="isKeepAlive">
        /// A flag of keep alive packet.
        /// </param>
        /// <param name="isRetry">
        /// A flag of retry.
        /// </param>
        /// <param name="socketProtectionLevel">
        /// SocketProtectionLevel.
        /// </param>
        public async void Connect(HostName hostName, string serviceName, SocketProtectionLevel socketProtectionLevel, bool isKeepAlive, bool isRetry = false)
        {
            // Runs as async void, so every failure must be handled inside; the catch below turns
            // exceptions into Disconnected events or a retry.
            LogManager.Instance.Write("Service Name : " + serviceName);
            DisconnectionReason reason = DisconnectionReason.Unkown;
            try
            {
                LocalHostName = hostName;
                IsKeepAlive = isKeepAlive;
                // A second call while one is in flight returns at once; the first call's outcome
                // decides the events.
                if (IsConnecting) // try to conect while connecting
                {
                    LogManager.Instance.Write("Connecting...");
                    return;
                }
                else if (IsConnected) // Socket is valid when IsConnected is true
                {
                    LogManager.Instance.Write("Connected");
                    OnConnected(); // Send connected event again.
                    return;
                }
                IsConnecting = true;
                _needDisconnect = false;

                if (!(hostName is null))
                {
                    // Create socket
                    lock (this)
                    {
                        Socket = new StreamSocket();
                    }
                    // Connect
                    LogManager.Instance.Write("Try Connect Device : " + hostName.DisplayName);
                    // PlainSocket takes the overload without a protection level; any other level
                    // is passed through.
                    if (socketProtectionLevel != SocketProtectionLevel.PlainSocket)
                    {
                        _connectAsyncAction = Socket.ConnectAsync(hostName, serviceName, socketProtectionLevel);
                    }
                    else
                    {
                        _connectAsyncAction = Socket.ConnectAsync(hostName, serviceName);
                    }
                    await _connectAsyncAction;
                    _connectAsyncAction = null;

                    LocalHostName = Socket.Information.LocalAddress;
                    RemoteHostName = Socket.Information.RemoteHostName;
                }
                else
                {
                    // With no host there is nothing to dial, so NotPaired is reported straight
                    // away and the connecting flag is cleared before returning.
                    reason = DisconnectionReason.NotPaired;
                    OnDisconnected(reason);
                    IsConnecting = false;
                    return;
                }

                //01. for Cancel 시나리오
                if (_needDisconnect)
                {
                    Dispose();
                    IsConnecting = false;
                    return;
                }

                // Set before Receive starts, because the loop's exit check needs IsConnected true
                // and the socket unchanged before it raises Disconnected.
                IsConnected = true;

                if (IsKeepAlive)
                {
                    // Keep-alive timers start only in keep-alive mode; Dispose stops both.
                    StartSendingKeepAliveTimer();
                    StartReceivingKeepAliveTimer();
                }

                Receive();

                OnConnected();
                // Stamped after Connected is raised; a zero-byte read within one second of this
                // time is reported as PairingBleFailed over Bluetooth.
                LastConnectedTime = DateTime.Now;

                LogManager.Instance.Write("Completed");
            }
            catch (Exception e)
            {
                // The default reason for any exception; the cases below refine it where the
                // HRESULT is recognised.
                reason = DisconnectionReason.ConnectException;
                LogManager.Instance.Write("Exception = " + e.HResult.ToString("X"));
                LogManager.Instance.Write("Exception = " + e.Message);
                switch ((uint)e.HResult)
                {
                    case 2147952451:
                        LogManager.Instance.Write("Exception - *** Unpaired from the companion device. (Exception from HRESULT: 0x80072743)");
                        reason = DisconnectionReason.Unpaired;
                        break;
                    // Both codes in this group map to PairingBleFailed.
                    case 2147952458:// 0x8007274A
                    case 2147952508:
                        LogManager.Instance.Write("Exception - *** Pairing ble is failed. (Exception from HRESULT: 0x8007274A)");
                        reason = DisconnectionReason.PairingBleFailed;
                        break;
                    case unchecked((uint)ELEMENT_NOT_FOUND):
                        LogManager.Instance.Write("Exception - *** Please verify that you are running the BluetoothRfcommChat server.");
                        LogManager.Instance.Write("Exception - *** Element not found. (Exception from HRESULT: 0x80070490)");

                        break;
                    case 2147942659:
                        LogManager.Instance.Write("Exception - *** No more data is available. (Exception from HRESULT: 0x80070103)");
                        break;
                    case unchecked((uint)TASK_CANCELED):    // cancel
                        LogManager.Instance.Write("Exception - *** Task canceled. (Exception from HRESULT: 0x8013153B)");
                        break;
                    default:
                        break;
                }
                // The first ELEMENT_NOT_FOUND schedules one retry with isRetry set, and no
                // Disconnected is raised. A second failure with it raises Disconnected with
                // ConnectException. A canceled task, as when Dispose cancels the pending connect,
                // raises nothing. Every other code raises Disconnected with the reason chosen
                // above.
                if (!isRetry && e.HResult == ELEMENT_NOT_FOUND)
                {
                    Retry(hostName, serviceName, socketProtectionLevel, isKeepAlive);
                }
                else if (e.HResult != TASK_CANCELED)
                {
                    OnDisconnected(reason);
                }
            }
            IsConnecting = false;
        }

        /// <summary>
        /// The HRESULTs of an element that is not found and of a canceled task.
        /// </summary>
        private const int ELEMENT_NOT_FOUND = unchecked((int)0x80070490);
        /// <summary>
        /// Compared against Exception.HResult in the catch of Connect.
        /// </summary>
        private const int TASK_CANCELED = unchecked((int)0x8013153B);

        /// <summary>
        /// A one-shot ThreadPoolTimer calls Connect again after one second on a thread-pool thread,
        /// with isRetry true so the chain stops after this attempt.
        /// </summary>
        private void Retry(HostName hostName, string serviceName, SocketProtectionLevel socketProtectionLevel, bool isKeepAlive)
        {
            ThreadPoolTimer.CreateTimer((timer) =>
            {
                Connect(hostName, serviceName, socketProtectionLevel, isKeepAlive, true);
            }, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Start advertising
        /// </summary> 
        /// <param name="serviceName">Service name</param>
        public IAsyncOperation<bool> ListenBluetoothAsync(string serviceName)
        {
            // Wraps the Task-based method so it can cross the Windows Runtime boundary as
            // IAsyncOperation<bool>.
            return ListenBluetooth(serviceName).AsAsyncOperation();
        }
        private async Task<bool> ListenBluetooth(string serviceName)
        {
            bool isSuccess = false;
            try
            {
                LogManager.Instance.Write("rfcommServiceId : " + serviceName);
                // Guid.Parse throws for a service name that is not a GUID; the catch then logs it
                // and the method returns false.
                var listener = await BluetoothConnection.Instance.StartAdvertisingAsync(Guid.Parse(serviceName));
                // Each successful call adds this handler to the listener returned by
                // StartAdvertisingAsync.
                listener.ConnectionReceived += OnConnectionReceived;
                isSuccess = true;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
            return isSuccess;
        }

        /// <summary>
        /// Stops advertising and drops a live link, but raises no Disconnected event.
        /// </summary>
        public void StopListen()
        {
            LogManager.Instance.Write("In");
            try
            {
                BluetoothConnection.Instance.StopAdvertising();
                if (IsConnected)
                {
                    Dispose();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
        }
        /// <summary>
        /// Runs for each socket the listener accepts; the new socket takes the place of any current
        /// one.
        /// </summary>
        private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            LogManager.Instance.Write("In");
            try
            {
                // An incoming connection replaces Socket under the lock used in Connect and
                // Dispose, releasing the previous socket and its writer.
                lock (this)
                {
                    _writer?.DetachStream();
                    _writer = null;
                    Socket?.Dispose();
                    Socket = args.Socket;
                }
                // Read after leaving the lock, from the socket just stored.
                LocalHostName = Socket.Information.LocalAddress;
                RemoteHostName = Socket.Information.RemoteHostName;

                // Receive captures the new Socket, so a loop still running on the replaced socket
                // ends without tearing this connection down.
                Receive();
                OnConnected();

                // Set after Connected is raised, unlike Connect, which sets it before.
                IsConnected = true;

                if (IsKeepAlive)
                {
                    StartSendingKeepAliveTimer();
                    StartReceivingKeepAliveTimer();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }

            LogManager.Instance.Write("Completed");
        }

        /// <summary>
        /// Sends a packet to remote host.
        /// </summary>
        /// <param name="packet">
        /// Packet which will be send.
        /// </param>
        public async override Task SendPacketAsync(byte[] packet)
        {
            LogManager.Instance.Write("In");
            try
            {
                if (_writer is null)
                {
                    // Created on first send and bound to the current Socket's output stream;
                    // Dispose and OnConnectionReceived null it, so the next send binds to
                    // whichever socket is then current.
                    _writer = new DataWriter(Socket.OutputStream);
                }
                _writer.WriteBytes(packet);
                await _writer.StoreAsync();

                if (IsKeepAlive)
                {
                    // Keep-alive packets are recognised by the leading bytes 0xFF 0xFE and only
                    // logged here.
                    if (packet[0] == 0xff && packet[1] == 0xfe)
                    {
                        LogManager.Instance.Write("Keep alive packet is sent.");
                    }
                }

                LogManager.Instance.Write("StoreAsync Completed");
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                // Any send failure tears down the whole connection, and raises Disconnected here if
                // the link was up, because Dispose clears IsConnected and the Receive loop then
                // stays silent.
                bool wasConnected = IsConnected;
                Dispose();
                if (wasConnected)
                {
                    OnDisconnected(DisconnectionReason.NormalDisconnection);
                }
            }
        }

        /// <summary>
        /// Reads frames until Socket becomes null or a read fails. Each pass loads two tag bytes,
        /// then two length bytes, then as many payload bytes as the length says, and rebuilds them
        /// into one array for Received. A short read of the tag or the length ends the loop with
        /// Disconnected.
        /// </summary>
        private async void Receive()
        {
            LogManager.Instance.Write("In");
            DataReader reader = null;
            // Captured so the final check can tell whether this loop still owns the current
            // Socket.
            var socket = Socket;

            try
            {
                while (!(Socket is null))
                {
                    // read data.
                    reader = new DataReader(Socket.InputStream);

                    // Get Tag
                    uint tagBytesCount = await reader.LoadAsync(2);
                    uint available = tagBytesCount;

                    // Fewer than two tag bytes ends the link. On Bluetooth, a drop less than one
                    // second after LastConnectedTime is reported as PairingBleFailed: connected at
                    // T, drop at T+0.4 s gives PairingBleFailed, while a drop at T+3 s gives
                    // NormalDisconnection.
                    if (available < 2)
                    {
                        LogManager.Instance.Write("Tag size is zero");
                        Dispose();
                        if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth &&
                            new TimeSpan(DateTime.Now.Ticks - LastConnectedTime.Ticks).TotalSeconds < 1)
                        {
                            OnDisconnected(DisconnectionReason.PairingBleFailed);
                        }
                        else
                        {
                            OnDisconnected(DisconnectionReason.NormalDisconnection);
                        }
                        return;
                    }
                    else
                    {
                        var tag = new byte[available];
                        reader.ReadBytes(tag);

                        if (IsKeepAlive)
                        {
                            // Any received tag restarts the receive keep-alive timer. When
                            // RemoveKeepAlivePacket leaves nothing, the bytes were only keep-alive
                            // and the loop goes on to the next tag.
                            StartReceivingKeepAliveTimer();
                            tag = RemoveKeepAlivePacket(tag);

                            if (tag.Length == 0)
                            {
                                reader.DetachStream();
                                continue;
                            }
                        }

                        // Get Length
                        uint lengthBytesCount = await reader.LoadAsync(2);
                        available = lengthBytesCount;
                        if (available < 2)
                        {
                            LogManager.Instance.Write("Length size is zero");
                            Dispose();
                            OnDisconnected(DisconnectionReason.NormalDisconnection);
                            return;
                        }
                        else
                        {
                            var length = new byte[available];
                            reader.ReadBytes(length);
                            // The length arrives high byte first; reversing the two bytes lets
                            // BitConverter.ToUInt16 read them on a little-endian machine. For
                            // bytes 0x01 0x02, the reversed 0x02 0x01 yields 0x0102, which is 258.
                            Array.Reverse(length, 0, length.Length);
                            ushort total = BitConverter.ToUInt16(length, 0);
                            LogManager.Instance.Write("length : " + total.ToString());
                            // The payload array is sized by the count LoadAsync actually returned.
                            uint remainCount = await reader.LoadAsync(total);
                            var command = new byte[remainCount];
                            reader.ReadBytes(command);

                            // With a 258-byte payload the frame is 2 + 2 + 258 = 262 bytes, laid
                            // out as tag, length (already reversed) and payload.
                            var bytes = new byte[tagBytesCount + lengthBytesCount + remainCount];
                            tag.CopyTo(bytes, 0);
                            length.CopyTo(bytes, tagBytesCount);
                            command.CopyTo(bytes, tagBytesCount + lengthBytesCount);
                            reader.DetachStream();

                            // !! An instruction of Received event may occur an exception about change of connection status.
                            OnCompleted(bytes);
                            tag = null;
                            length = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The two recognised HRESULTs only change the log text; each exception ends the
                // loop.
                switch ((uint)e.HResult)
                {
                    case 2147500035:
                        LogManager.Instance.Write("Exception - Disconnected by Module.");
                        break;
                    case 2147943395:
                        LogManager.Instance.Write("Exception - Disconnected by PC");
                        break;
                    default:
                        LogManager.Instance.Write("Exception : " + e.Message);
                        break;
                }
            }
            reader?.DetachStream();
            // Tears down and reports only if the link is still marked connected and this loop's
            // socket is still current. After a Dispose elsewhere, or after OnConnectionReceived
            // has replaced the socket, the loop exits quietly.
            if (IsConnected && socket == Socket)
            {
                Dispose();
                OnDisconnected(DisconnectionReason.NormalDisconnection);
            }
        }

        private void OnConnected()
        {
            LogManager.Instance.Write("In");
            // Passes the current host names to handlers and is invoked synchronously on the
            // calling thread.
            Connected?.Invoke(this, new ConnectedEventArgs(LocalHostName, RemoteHostName));
        }

        private void OnDisconnected(DisconnectionReason reason)
        {
            LogManager.Instance.Write("Reason : " + reason.ToString());
            Disconnected?.Invoke(this, new DisconnectedEventArgs(LocalHostName, RemoteHostName, reason));
        }

        private void OnCompleted(byte[] bytes)
        {
            LogManager.Instance.Write("In");
            Received?.Invoke(this, new ReceivedEventArgs(LocalHostName, RemoteHostName, bytes));
        }

        /// <summary>
        /// Each stage has its own try, so a failure while cancelling or releasing the writer does
        /// not stop the socket from being released. The flags are cleared first, so Connect and the
        /// Receive loop see the teardown. No event is raised here.
        /// </summary>
        public override void Dispose()
        {
            LogManager.Instance.Write("In");
            IsConnecting = false;
            IsConnected = false;

            // Read by Connect after its await, so a connect that was in flight when this ran
            // disposes its socket and returns quietly.
            _needDisconnect = true;

            try
            {
                if (!(_connectAsyncAction is null))
                {
                    // Cancelling the pending connect makes Connect's await throw; Connect raises
                    // no event when the HRESULT is TASK_CANCELED.
                    _connectAsyncAction.Cancel();
                    _connectAsyncAction = null;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("_connectAsyncAction Exception : " + e.Message);
            }

            try
            {
                //01. for Cancel 시나리오
                StopSendingKeepAliveTimer();
                StopReceivingKeepAliveTimer();
                if (!(_writer is null))
                {
                    // Detaching keeps the writer from closing the socket's output stream; the
                    // socket itself is closed below.
                    _writer.DetachStream();
                    _writer = null;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("DataWriter Exception : " + e.Message);
            }

            try
            {
                // Taken under the same lock as Connect and OnConnectionReceived, so a socket being
                // replaced there is not released half-way.
                lock (this)
                {
                    if (!(Socket is null))
                    {
                        Socket.Dispose();
                        Socket = null;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Socket Exception : " + e.Message);
            }
        }
    }
}
