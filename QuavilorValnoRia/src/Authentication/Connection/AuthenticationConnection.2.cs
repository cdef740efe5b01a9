/*
 * Manages one stream-socket link to a paired device, either by dialing out through Connect or by
 * advertising a Bluetooth service and taking an incoming socket. Both paths store the socket,
 * record the local and remote host names, start the receive loop, optionally start the keep-alive
 * timers and raise Connected. Receive reads frames made of a two-byte tag, a two-byte big-endian
 * length and a body, and hands each whole frame to Received. Dispose is the shared teardown used
 * by Connect, SendPacketAsync, Receive and StopListen: it clears the connection flags, cancels a
 * pending connect, stops the timers and releases the writer and socket.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class AuthenticationConnection : ConnectionBase
    {
        /// <summary>
        /// Raised from OnConnected with the current host names; Connect raises it again when called
        /// while already connected.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> Connected;
        /// <summary>
        /// Raised with a DisconnectionReason; a connect cancelled by Dispose does not raise it.
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        /// <summary>
        /// Raised once per complete frame, with tag, length and body bytes together in one array.
        /// </summary>
        public event EventHandler<ReceivedEventArgs> Received;
        public HostName LocalHostName { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public StreamSocket Socket { get; private set; }

        /// <summary>
        /// Created on the first send and reused until Dispose detaches it, so each socket gets its
        /// own writer.
        /// </summary>
        private Windows.Storage.Streams.DataWriter _writer;
        /// <summary>
        /// Set by Dispose and cleared at the start of Connect; Connect checks it after the await so
        /// that a Dispose arriving during the handshake still takes effect.
        /// </summary>
        private bool _needDisconnect = false;
        /// <summary>
        /// Holds the ConnectAsync action only while it is pending, so Dispose can cancel it.
        /// </summary>
        private IAsyncAction _connectAsyncAction = null;

        public AuthenticationConnection()
        {
        }

        /// <summary>
        /// Fire-and-forget: the caller learns the outcome only through Connected or Disconnected. A
        /// null hostName yields Disconnected with NotPaired rather than an exception.
        /// </summary>
        public async void Connect(HostName hostName, string serviceName, SocketProtectionLevel socketProtectionLevel, bool isKeepAlive)
        {
            var disconnectReason = DisconnectionReason.Unkown;
            try
            {
                LogManager.Instance.Write("Service Name : " + serviceName);
                LocalHostName = hostName;
                IsKeepAlive = isKeepAlive;
                // A second call while a handshake is pending is ignored; a call made after success
                // only re-raises Connected and keeps the existing socket.
                if (IsConnecting)
                {
                    LogManager.Instance.Write("Connecting...");
                    return;
                }
                else if (IsConnected)
                {
                    LogManager.Instance.Write("Connected");
                    OnConnected();
                    return;
                }

                IsConnecting = true;
                _needDisconnect = false;
                if (hostName != null)
                {
                    // Takes the same lock Dispose uses, so the socket is not replaced while
                    // Dispose is releasing it.
                    lock (this) Socket = new StreamSocket();
                    LogManager.Instance.Write("Try Connect Device : " + hostName.DisplayName);
                    // Only non-plain levels use the three-argument overload; PlainSocket goes
                    // through the two-argument one.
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
                    // Replaces the stored names with what the socket reports, so later events
                    // carry the actual endpoints rather than the hostName argument.
                    LocalHostName = Socket.Information.LocalAddress;
                    RemoteHostName = Socket.Information.RemoteHostName;
                }
                else
                {
                    disconnectReason = DisconnectionReason.NotPaired;
                    OnDisconnected(disconnectReason);
                    IsConnecting = false;
                    return;
                }

                // True when Dispose ran during the await; the new socket is then released and
                // neither event is raised.
                if (_needDisconnect == true)
                {
                    Dispose();
                    IsConnecting = false;
                    return;
                }

                // Must be set before Receive starts, because the loop's final cleanup raises
                // Disconnected only while IsConnected is still true.
                IsConnected = true;
                if (IsKeepAlive == true)
                {
                    StartSendingKeepAliveTimer();
                    StartReceivingKeepAliveTimer();
                }
                Receive();
                OnConnected();

                LogManager.Instance.Write("Completed");
            }
            catch (Exception ex)
            {
                disconnectReason = DisconnectionReason.ConnectException;
                // Each HRESULT is logged; only the unpaired case changes the reason, and all
                // others report ConnectException.
                switch (ex.HResult)
                {
                    case unchecked((int)0x80070490): // Element not found.
                        LogManager.Instance.Write("Exception - *** Please verify that you are running the BluetoothRfcommChat server.");
                        LogManager.Instance.Write("Exception - *** Element not found. (Exception from HRESULT: 0x80070490)");
                        break;
                    case unchecked((int)0x80070103): // No more data is available.
                        LogManager.Instance.Write("Exception - *** No more data is available. (Exception from HRESULT: 0x80070103)");
                        break;
                    case unchecked((int)0x8013153B): // Task canceled.
                        LogManager.Instance.Write("Exception - *** Task canceled. (Exception from HRESULT: 0x8013153B)");
                        break;
                    case unchecked((int)0x80072743):
                        LogManager.Instance.Write("Exception - *** Unpaired from the companion device. (Exception from HRESULT: 0x80072743)");
                        disconnectReason = DisconnectionReason.Unpaired;
                        break;
                    default:
                        LogManager.Instance.Write("Exception = " + ex.HResult.ToString("X"));
                        LogManager.Instance.Write("Exception = " + ex.Message);
                        break;
                }

                // The task-canceled case is what Dispose causes by cancelling the pending connect,
                // so no event is raised for a teardown the caller already requested.
                if (ex.HResult != unchecked((int)0x8013153B))
                    OnDisconnected(disconnectReason);
            }

            // Reached after success and after any caught exception, so the guard does not stay
            // set; the early returns above either reset it themselves or return before it is set.
            IsConnecting = false;
        }

        /// <summary>
        /// Completes with true once advertising has started, not when a peer connects.
        /// </summary>
        public IAsyncOperation<bool> ListenBluetoothAsync(string serviceName)
        {
            return ListenBluetooth(serviceName).AsAsyncOperation();
        }

        private async Task<bool> ListenBluetooth(string serviceName)
        {
            LogManager.Instance.Write("rfcommServiceId : " + serviceName);
            bool success = false;
            try
            {
                // Guid.Parse throws on a serviceName that is not a GUID; the catch turns that,
                // like any advertising failure, into a false result.
                StreamSocketListener listener = await BluetoothConnection.Instance.StartAdvertisingAsync(Guid.Parse(serviceName));
                // Incoming sockets arrive later through OnConnectionReceived on this same
                // instance.
                listener.ConnectionReceived += OnConnectionReceived;
                success = true;
            }
            catch(Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Stops advertising first, then tears down an established link; no Disconnected event is
        /// raised on this path.
        /// </summary>
        public void StopListen()
        {
            LogManager.Instance.Write("In");
            try
            {
                BluetoothConnection.Instance.StopAdvertising();

                if (IsConnected == true)
                {
                    Dispose();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the IsKeepAlive value already on the instance, since this path does not set it.
        /// Connected is raised before IsConnected is set, so handlers still see IsConnected as
        /// false.
        /// </summary>
        private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            LogManager.Instance.Write("In");
            try
            {
                Socket = args.Socket;
                LocalHostName = Socket.Information.LocalAddress;
                RemoteHostName = Socket.Information.RemoteHostName;
                Receive();
                OnConnected();
                IsConnected = true;
                if(IsKeepAlive)
                {
                    StartSendingKeepAliveTimer();
                    StartReceivingKeepAliveTimer();
                }
            }
            catch(Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            LogManager.Instance.Write("Completed");
        }

        public override async Task SendPacketAsync(byte[] packet)
        {
            LogManager.Instance.Write("In");
            try
            {
                if (_writer == null)
                {
                    _writer = new Windows.Storage.Streams.DataWriter(Socket.OutputStream);
                }
                _writer.WriteBytes(packet);
                await _writer.StoreAsync();

                // The check runs after the bytes are stored and only affects logging; a packet
                // starting with 0xFF 0xFE is counted as keep-alive.
                if(IsKeepAlive && packet[0] == 0xFF && packet[1] == 0xFE)
                {
                    LogManager.Instance.Write("Keep alive packet is sent.");
                }
                LogManager.Instance.Write("StoreAsync Completed");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                // A failed send tears down the socket and timers, and raises Disconnected here if
                // the link was up, because the Receive loop raises it only if IsConnected is
                // still set when its read fails.
                bool wasConnected = IsConnected;
                Dispose();
                if (wasConnected)
                {
                    OnDisconnected(DisconnectionReason.NormalDisconnection);
                }
            }
        }

        // Reference : http://stackoverflow.com/questions/23987916/500-error-when-reading-from-inputstream-of-bluetooth-on-win-rt-c
        private async void Receive()
        {
            LogManager.Instance.Write("In");
            DataReader dataReader = null;
            try
            {
                while (true)
                {
                    if (Socket == null)
                        break;

                    // A new reader is attached to the same input stream for each frame and
                    // detached before the next pass, so the socket stream stays open between
                    // frames.
                    dataReader = new Windows.Storage.Streams.DataReader(Socket.InputStream);
                    // Fewer than two bytes means the remote side ended the stream, which is
                    // reported as a normal disconnect.
                    uint readTagSize = await dataReader.LoadAsync(2);
                    if (readTagSize < 2)
                    {
                        LogManager.Instance.Write("Tag size is zero");
                        Dispose();
                        OnDisconnected(DisconnectionReason.NormalDisconnection);
                        break;
                    }
                    else
                    {
                        byte[] rTag = new byte[readTagSize];
                        dataReader.ReadBytes(rTag);

                        if (IsKeepAlive)
                        {
                            // Any received tag restarts the receive keep-alive timer, whether or
                            // not it turns out to be keep-alive traffic.
                            StartReceivingKeepAliveTimer();
                            // Keep-alive bytes are filtered out of the tag; when nothing remains,
                            // no length or body follows, so the loop goes back to wait for the
                            // next tag.
                            rTag = RemoveKeepAlivePacket(rTag);

                            if (rTag.Length == 0)
                            {
                                dataReader.DetachStream();
                                continue;
                            }
                        }

                        uint readLengthSize = await dataReader.LoadAsync(2);
                        if (readLengthSize < 2)
                        {
                            LogManager.Instance.Write("Length size is zero");
                            Dispose();
                            OnDisconnected(DisconnectionReason.NormalDisconnection);
                            break;
                        }
                        else
                        {
                            byte[] rLength = new byte[readLengthSize];
                            dataReader.ReadBytes(rLength);

                            // the return length by the SPP profile uses the Big-endian in no encrypted. 
                            // so convert the byte-array to the Little-endian for BitConverter.
                            Array.Reverse(rLength, 0, rLength.Length);
                            // After reversal, bytes 0x01 0x02 become 0x02 0x01, which ToUInt16
                            // reads as 0x0102 = 258 on a little-endian machine.
                            ushort length = BitConverter.ToUInt16(rLength, 0);
                            LogManager.Instance.Write("length : " + length);

                            // LoadAsync can return fewer than length bytes if the stream ends, so
                            // the body array is sized from dataSize rather than from length.
                            uint dataSize = await dataReader.LoadAsync(length);
                            byte[] data = new byte[dataSize];
                            dataReader.ReadBytes(data);

                            // The delivered frame keeps its header: with a two-byte tag, length
                            // bytes 00 03 and three body bytes, the buffer is seven bytes long,
                            // with the tag at 0, the length at 2 and the body at 4.
                            byte[] buff = new byte[readTagSize + readLengthSize + dataSize];
                            rTag.CopyTo(buff, 0);
                            rLength.CopyTo(buff, readTagSize);
                            data.CopyTo(buff, readTagSize + readLengthSize);
                            dataReader.DetachStream();
                            OnCompleted(buff);
                            rTag = null;
                            rLength = null;
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cast to uint so the cases can use the HRESULT values as written; each case
                // changes only the log message.
                switch ((uint)ex.HResult)
                {
                    // The I/O operation has been aborted. (Exception from HRESULT: 0x800703E3)
                    case 0x800703E3:
                        LogManager.Instance.Write("Exception - Disconnected by PC");
                        break;
                    // Invalid pointer. (Exception from HRESULT: 0x80004003)
                    case 0x80004003:
                        LogManager.Instance.Write("Exception - Disconnected by Module.");
                        break;
                    default:
                        LogManager.Instance.Write("Exception : " + ex.Message);
                        break;
                }
            }

            // Releases the reader's hold on the stream when the loop ended through a break or an
            // exception.
            if (dataReader != null)
            {
                dataReader.DetachStream();
            }

            // Teardown happens here only when an exception ended the loop while the link was up;
            // the break paths already called Dispose, which cleared IsConnected, so Disconnected
            // is not raised twice.
            if (IsConnected)
            {
                Dispose();
                OnDisconnected(DisconnectionReason.NormalDisconnection);
            }
        }

        /// <summary>
        /// Handlers run synchronously, so Connect and OnConnectionReceived continue only after
        /// every handler returns.
        /// </summary>
        private void OnConnected()
        {
            LogManager.Instance.Write("In");
            if (Connected != null)
            {
                Connected(this, new ConnectedEventArgs(LocalHostName, RemoteHostName));
            }
        }

        /// <summary>
        /// Passes the host names last stored, which Dispose leaves unchanged.
        /// </summary>
        private void OnDisconnected(DisconnectionReason reason)
        {
            LogManager.Instance.Write("Reason : " + reason.ToString());
            if (Disconnected != null)
            {
                Disconnected(this, new DisconnectedEventArgs(LocalHostName, RemoteHostName, reason));
            }
        }

        private void OnCompleted(byte[] bytes)
        {
            LogManager.Instance.Write("In");
            if (Received != null)
            {
                Received(this, new ReceivedEventArgs(LocalHostName, RemoteHostName, bytes));
            }
        }

        /// <summary>
        /// Can be called repeatedly; each stage has its own try block so a failure while cancelling
        /// or detaching does not stop the socket from being released. The flags are cleared first
        /// so that a Connect or Receive still in progress sees the link as gone.
        /// </summary>
        public override void Dispose()
        {
            LogManager.Instance.Write("In");
            IsConnecting = false;
            IsConnected = false;
            // Lets a Connect still awaiting its handshake discard the socket it gets back.
            _needDisconnect = true;

            try
            {
                if (_connectAsyncAction != null)
                {
                    // Cancelling makes the awaiting Connect throw, which lands in its
                    // task-canceled case and raises no event.
                    _connectAsyncAction.Cancel();
                    _connectAsyncAction = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("_connectAsyncAction Exception : " + ex.Message);
            }

            try
            {
                StopSendingKeepAliveTimer();
                StopReceivingKeepAliveTimer();

                if (_writer != null)
                {
                    // Detaching first keeps the writer from closing the stream itself; the next
                    // send then creates a new writer for the next socket.
                    _writer.DetachStream();
                    _writer = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("DataWriter Exception : " + ex.Message);
            }

            try
            {
                // Same lock as the socket creation in Connect.
                lock (this)
                {
                    if (Socket != null)
                    {
#pragma warning disable 0618
                        Socket.Dispose();
#pragma warning restore 0618
                        Socket = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Socket Exception : " + ex.Message);
            }
        }
    }
}
