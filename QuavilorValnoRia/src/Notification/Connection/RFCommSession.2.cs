/*
 * Keeps one stream connection to the phone and turns the incoming bytes into length-prefixed
 * packets for the PacketReady subscriber. For Bluetooth, the phone is found by matching a device
 * address against device ids and reached at an RFCOMM service; for other connection types, the
 * connection goes to a host name and a port number taken from settings. Start connects, raises
 * Connected, starts the receive loop and, for non-Bluetooth links, the keep-alive timers. Failures
 * are routed to Dispose and then Reconnect, which sets up a 15-second periodic timer. The timer
 * either retries Start directly or first finds the phone again over UDP. Stop clears the retry
 * flag and sets the disconnect flag, so any step still pending gives up.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using Quavilor.ValnoRia.Connection.Udp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Connection
{
    /// <summary>
    /// IsConnecting, IsConnected, IsKeepAlive and the keep-alive timer methods are not declared in
    /// this class; it sets those flags and calls those methods from ConnectionBase.
    /// </summary>
    public class RFCommSession : ConnectionBase
    {
        /// <summary>
        /// Start creates the socket only when none exists, inside lock(this), and Dispose sets it
        /// to null under the same lock; OnConnectionReceived assigns it without taking the lock.
        /// </summary>
        private StreamSocket _socket;
        /// <summary>
        /// A non-null writer means the session is connected: the reconnection tick stops retrying
        /// when it finds one, and Dispose sets it back to null.
        /// </summary>
        private DataWriter _writer;

        private RfcommServiceProvider _rfcommProvider;
        private StreamSocketListener _socketListener;

        private string _serviceUuidstring;
        private Guid _serviceUuid;
        private const byte SdpServiceNameAttributeType = (4 << 3) | 5;
        private const ushort SdpServiceNameAttributeId = 0x100;
        public string SdpServiceName = "Bluetooth Rfcomm Chat Service";
        
        private ThreadPoolTimer _timer;
        private string _mac;
        /// <summary>
        /// Start sets this flag to true before connecting, and only Stop clears it, so after Start
        /// every failure path keeps scheduling retries until Stop is called.
        /// </summary>
        private bool _needRetry;
        /// <summary>
        /// Start checks this flag between its awaits, so a Stop that happens during a connect
        /// attempt makes Start give up; Start resets it to false on entry, so a later Start runs
        /// normally.
        /// </summary>
        private bool _needDisconnect; 

        /// <summary>
        /// The handler receives a reader over the whole buffer and returns true once it has
        /// consumed a packet; the stream position at that point decides how many bytes are dropped,
        /// and returning false keeps the bytes until more data arrives.
        /// </summary>
        public delegate Task<bool> MyEventHandler(BinaryReader br, string mac);
        public event MyEventHandler PacketReady;

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public string Mac
        {
            get { return _mac; }
            set { _mac = value; }
        }

        /// <summary>
        /// Static, so all sessions share it; the reconnection tick fills it from the authenticated
        /// device when it is empty.
        /// </summary>
        public static string DeviceId { get; set; }

        public static string DeviceName { get; set; }

        public static string LocalHostName { get; set; }

        public ValnoRiaConnectionType ConnectionType { get; set; }

        public RFCommSession(string serviceUuid)
        {
            _serviceUuidstring = serviceUuid;
            // Guid.Parse throws FormatException for a malformed UUID, so no session can be built
            // with one.
            _serviceUuid = Guid.Parse(_serviceUuidstring);
        }

        /// <summary>
        /// Connection failures never escape this method: the catch logs them, disposes the session
        /// and schedules a retry. Callers learn the result through the Connected event or
        /// IsConnected.
        /// </summary>
        public async Task Start(string bluetoothMac, ValnoRiaConnectionType connectionType)
        {
            LogManager.Instance.Write("bluetoothMac : " + bluetoothMac);
            IsConnecting = true;
            ConnectionType = connectionType;
            _mac = bluetoothMac;
            _needDisconnect = false;

            try
            {
                HostName hostname = null;
                if (_needDisconnect)
                {
                    return;
                }
                string serviceName = string.Empty;
                var protectionLevel = SocketProtectionLevel.PlainSocket;
                _needRetry = true;
                if (connectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    var pairedDevices =
                        await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
                    IsKeepAlive = false;
                    // The MAC is parsed as one hexadecimal number without separators, so
                    // "00000000001F" becomes 31 and the log line below shows it in decimal. A
                    // string with colons makes ulong.Parse throw, and the catch then schedules a
                    // retry.
                    var targetMac = ulong.Parse(bluetoothMac, NumberStyles.HexNumber);
                    LogManager.Instance.Write("targetMac : " + targetMac.ToString());
                    LogManager.Instance.Write("deviceCollection count : " + pairedDevices.Count.ToString());

                    foreach (var deviceInfo in pairedDevices)
                    {
                        // Devices whose id encodes a different address are skipped. If none
                        // matches, hostname stays null, and the check after the loop disposes and
                        // returns without calling Reconnect itself.
                        if (BluetoothConnection.ExtractBluetoothAddressFromId(deviceInfo.Id) != targetMac)
                            continue;
                        BluetoothDevice bluetoothDevice = null;
                        try
                        {
                            bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);
                        }
                        catch (Exception exeBD)
                        {
                            LogManager.Instance.Write("Exception : " + exeBD.Message);
                            // For this one HRESULT the device is skipped and the search continues;
                            // any other failure leaves bluetoothDevice null, which the check below
                            // turns into Dispose and a return.
                            if (exeBD.HResult == -2147024809)  // 0x80070057
                            {
                                continue;
                            }
                        }

                        if (_needDisconnect)
                        {
                            return;
                        }

                        if (bluetoothDevice == null)
                        {
                            LogManager.Instance.Write(string.Format("bluetoothDevice is null"));
                            Dispose();
                            return;
                        }
                        // A matching device that is not paired ends the whole attempt; other
                        // devices are not tried.
                        if (!bluetoothDevice.DeviceInformation.Pairing.IsPaired)
                        {
                            Dispose();
                            return;
                        }

                        LogManager.Instance.Write("RFCommClient - chatService MAC = " + bluetoothDevice.BluetoothAddress.ToString("X"));

                        // The first paired device that matches is used, and break leaves the loop
                        // with hostname set.
                        hostname = bluetoothDevice.HostName;
                        DeviceName = bluetoothDevice.Name;
                        break;
                    }

                    // The Bluetooth service name is the service UUID string wrapped in braces.
                    serviceName = "{" + _serviceUuidstring + "}";
                }
                else
                {
                    // Non-Bluetooth links treat the mac argument as a host name or address and
                    // connect to the notification port from settings; Instance_DeviceFound updates
                    // that port before it retries.
                    IsKeepAlive = true;
                    hostname = new HostName(bluetoothMac);
                    DeviceName = ValnoRiaSettings.PhoneDeviceName;
                    serviceName = ValnoRiaSettings.NotificationPortNumber.ToString();
                }

                if (hostname == null)
                {
                    LogManager.Instance.Write("RFCommClient - Can't found matching BT device : " + bluetoothMac);
                    Dispose();
                    return;
                }

                if (_needDisconnect)
                {
                    return;
                }

                // Cancels the reconnection timer before connecting, so no tick starts a second
                // attempt while this one runs; a failure below calls Reconnect, which creates a
                // new timer.
                StopTimer();
                // An existing socket is reused, and Dispose is what sets it to null, so the
                // attempt after a failure gets a new socket.
                lock (this)
                {
                    if (_socket == null)
                    {
                        _socket = new StreamSocket();
                    }
                }

                LogManager.Instance.Write("RFCommClient - Try Connect Device = " + DeviceName + ", Host = " + hostname.DisplayName);

                if (protectionLevel != SocketProtectionLevel.PlainSocket)
                {
                    await _socket.ConnectAsync(hostname, serviceName, protectionLevel);
                }
                else
                {
                    await _socket.ConnectAsync(hostname, serviceName);
                }


                // Static and overwritten by every successful connect, so it holds the local
                // address of the most recent session.
                LocalHostName = _socket.Information.LocalAddress.DisplayName;

                // A Stop that arrives during ConnectAsync is handled here by disposing the socket
                // that was just opened.
                if (_needDisconnect)
                {
                    Dispose();
                    return;
                }

                // The writer exists only after a connect succeeds; SendPacketAsync writes through
                // it, and Dispose detaches it and sets it to null.
                _writer = new DataWriter(_socket.OutputStream);
                IsConnecting = false;
                IsConnected = true;
                // Connected is raised before the receive loop starts. ReceivePacket is async void,
                // so Start does not wait for it and goes on to the keep-alive timers.
                if (Connected != null)
                {
                    Connected(this, null);
                }
                
                ReceivePacket();

                if (IsKeepAlive)
                {
                    StartSendingKeepAliveTimer();
                    StartReceivingKeepAliveTimer();
                }
            }
            catch (Exception ex)
            {
                IsConnecting = false;
                // Catch exceptions from the connect task
                
                switch ((uint)ex.HResult)
                {
                    case 0x80070490:
                        LogManager.Instance.Write(string.Format("RFCommClient - *** Please verify that you are running the BluetoothRfcommChat server."));
                        LogManager.Instance.Write(String.Format("RFCommClient - *** Element not found. (Exception from HRESULT: 0x80070490)"));
                        break;
                    case 0x80070103:
                        LogManager.Instance.Write(String.Format("RFCommClient - *** No more data is available. (Exception from HRESULT: 0x80070103)"));
                        break;
                    default:
                        break;
                }

                LogManager.Instance.Write("RFCommClient - InitRfcommClient ex = " + ex.Message);
                // Every failure, including a bad MAC string and a failed ConnectAsync, ends with
                // Dispose and then Reconnect. Reconnect does nothing when Stop has cleared the
                // retry flag or when a timer already exists.
                Dispose();
                Reconnect();
            }
        }

        /// <summary>
        /// Takes one incoming connection: the listener is disposed first so no more connections
        /// arrive, then its socket is adopted and read.
        /// </summary>
        private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            LogManager.Instance.Write("");
            _socketListener.Dispose();
            _socketListener = null;

            _socket = args.Socket;
            ReceivePacket();
        }

        private async void ReceivePacket()
        {
            LogManager.Instance.Write("");
            StopTimer();
            var dataReader = new DataReader(_socket.InputStream);
            // Partial lets LoadAsync complete with whatever has arrived, up to 5000 bytes, instead
            // of waiting for all 5000.
            dataReader.InputStreamOptions = InputStreamOptions.Partial;

            bool isDisconnected = false;
            List<byte> bytes = new List<byte>();
            
            while (true)
            {
                try
                {
                    // size is a uint, so this test means exactly zero, which is the value returned
                    // when the remote side has closed the stream.
                    uint size = await dataReader.LoadAsync(5000);
                    if (size <= 0)
                    {
                        LogManager.Instance.Write("length is zero");
                        isDisconnected = true;
                        break;
                    }

                    var data = new byte[size];
                    dataReader.ReadBytes(data);
                    if (IsKeepAlive)
                    {
                        // Every chunk received restarts the receive keep-alive timer, and
                        // keep-alive bytes are removed before framing; a chunk made only of
                        // keep-alive bytes leaves nothing to buffer.
                        StartReceivingKeepAliveTimer();
                        data = RemoveKeepAlivePacket(data);
                        if (data.Length == 0)
                        {
                            continue;
                        }
                    }

                    // bytes builds up across reads, so a packet split over several chunks is
                    // framed once the rest of it arrives.
                    bytes.AddRange(data);

                    bool process = false;
                    do
                    {
                        if (bytes.Count == 0)
                            break;

                        var total = bytes.ToArray();
                        if (total.Length < sizeof(Int32))
                            break;

                        // The first four bytes are a big-endian length, and reversing them feeds
                        // BitConverter in little-endian order; for example, 00 00 00 0A gives 10.
                        var readSize = new byte[sizeof(Int32)];
                        Array.Copy(total, readSize, sizeof(Int32));
                        Array.Reverse(readSize);
                        var dataSize = BitConverter.ToInt32(readSize, 0);
                        // This compares against the whole buffer. With a length of 10, framing
                        // waits until at least 10 bytes are buffered and otherwise breaks to read
                        // more.
                        if (total.Length < dataSize)
                            break;

                        // The reader starts at the front of the buffer. If no handler is
                        // subscribed, invoking PacketReady throws, and the catch below treats that
                        // as a disconnect.
                        using (MemoryStream stream = new MemoryStream(bytes.ToArray()))
                        using (BinaryReader binaryReader = new BinaryReader(stream))
                        {
                            process = await PacketReady(binaryReader, _mac);
                            if (process)
                            {
                                // Only the consumed front part is removed, so a following packet
                                // stays in the buffer and the do-while frames it next.
                                bytes.RemoveRange(0, (int)stream.Position);
                            }
                        }
                    }
                    while (process);

                }
                catch (Exception exRP)
                {
                    LogManager.Instance.Write(exRP.StackTrace);
                    isDisconnected = true;
                    // In either case the loop ends as a disconnect; this test only changes the log
                    // message.
                    if (exRP.HResult == -2147023901)
                    {
                        LogManager.Instance.Write("Client Disconnected Successfully");
                    }
                    break;
                }
            }

            dataReader.DetachStream();
            // Both ways out of the loop set isDisconnected, so reaching this point always disposes
            // the session and schedules a retry.
            if (isDisconnected)
            {
                LogManager.Instance.Write("RFCommSession disconnected");
                Dispose();
                Reconnect();
            }
        }

        /// <summary>
        /// The retry flag is cleared before Dispose, so the Dispose-then-Reconnect paths triggered
        /// by the closing socket find nothing to retry; StopTimer then cancels any timer already
        /// created.
        /// </summary>
        public void Stop()
        {
            LogManager.Instance.Write("");
            _needRetry = false;
            _needDisconnect = true;
            Dispose();
            StopTimer();
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Cancel();
                _timer = null;
            }
        }

        /// <summary>
        /// At most one timer exists, because a call made while one exists returns early. The timer
        /// is periodic and keeps firing every 15 seconds until a tick finds a writer or the retry
        /// flag has been cleared.
        /// </summary>
        private void Reconnect()
        {
            LogManager.Instance.Write("");
            if (!_needRetry)
            {
                StopTimer();
                LogManager.Instance.Write("_needRetry is false, stop timer.");
                return;
            }

            if (_timer != null)
            {
                LogManager.Instance.Write("Reconnection timer is already working now.");
                return;
            }

            LogManager.Instance.Write("Create new reconnection timer.");

            StopTimer();
            _timer = ThreadPoolTimer.CreatePeriodicTimer(_timer_Tick, TimeSpan.FromMilliseconds(TimeSpan.FromSeconds(15).TotalMilliseconds));
        }

        /// <summary>
        /// For USB and WiFi a tick does not connect directly: it subscribes to device discovery and
        /// starts a UDP watcher, and Start runs only once a device is reported.
        /// </summary>
        private async void _timer_Tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write("Reconnection timer.Elapsed");
            if (!_needRetry)
            {
                StopTimer();
                LogManager.Instance.Write("Reconnection timer: _needRetry is false");
                return;
            }

            if (_writer == null)
            {
                if (string.IsNullOrEmpty(DeviceId))
                {
                    DeviceId = AuthenticationLocalSettings.AuthenticatedDevice.DeviceId;
                }
                if (ConnectionType == ValnoRiaConnectionType.Usb)
                {
                    // Removing the handler before adding it keeps exactly one subscription, even
                    // when several ticks pass before a device is found.
                    UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
                    UdpConnection.Instance.DeviceFound += Instance_DeviceFound;
                    UdpConnection.Instance.StartSpecificDeviceWatcher(DeviceId, "127.0.0.1", 1, 1);
                }
                else if (ConnectionType == ValnoRiaConnectionType.WiFi)
                {
                    UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
                    UdpConnection.Instance.DeviceFound += Instance_DeviceFound;
                    UdpConnection.Instance.StartSpecificDeviceWatcher(DeviceId, string.Empty, 1, 1);
                }
                else
                {
                    await Start(_mac, ConnectionType);
                }
            }
            else
            {
                // A writer exists, so a connection is up and the timer is no longer needed.
                StopTimer();
            }
        }

        /// <summary>
        /// Unsubscribes and stops the watcher first, so one discovery triggers only one Start. A
        /// null result ends this attempt, while the periodic timer keeps ticking as long as no
        /// writer exists.
        /// </summary>
        private async void Instance_DeviceFound(object sender, ConnectionInformation e)
        {
            UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
            UdpConnection.Instance.StopSpecificDeviceWatcher();

            if (e != null)
            {
                // The port found by discovery replaces the saved one, and Start reads it as the
                // service name for non-Bluetooth links.
                ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                await Task.Delay(100);
                await Start(_mac, ConnectionType);
            }
        }

        /// <summary>
        /// Packets shorter than 2 bytes, and sends made while no socket exists, are dropped without
        /// notice. A write failure disposes the session and schedules a retry instead of throwing
        /// to the caller.
        /// </summary>
        public override async Task SendPacketAsync(byte[] packet)
        {
            LogManager.Instance.Write("Length: " + packet.Length.ToString());
            try
            {
                // Make sure that the connection is still up and there is something to send
                if (packet.Length >= 2)
                {
                    if (_socket != null)
                    {
                        _writer.WriteBytes(packet);
                        await _writer.StoreAsync();

                        // The FF FE prefix is checked only to choose the log message; the bytes
                        // are already written at this point.
                        if (IsKeepAlive && packet[0] == 0xFF && packet[1] == 0xFE)
                        {
                            LogManager.Instance.Write("Keep alive packet is sent.");
                        }

                        LogManager.Instance.Write("SendData StoreAsync Completed");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
                Dispose();
                Reconnect();
            }
        }

        /// <summary>
        /// Closes the link and leaves the session ready for Start again: the writer is set to null,
        /// which the reconnection timer reads as "not connected". Disconnected is raised only when
        /// the session was connected, so a failed attempt does not raise it again.
        /// </summary>
        public override void Dispose()
        {
            LogManager.Instance.Write("In");
            // Read before the flags are cleared below; without this, the event check at the end
            // would always see false.
            bool wasConnected = IsConnected;
            IsConnecting = false;
            IsConnected = false;

            try
            {
                // Each cleanup stage has its own try, so a failure while detaching the writer
                // still lets the listener and socket be closed.
                StopSendingKeepAliveTimer();
                StopReceivingKeepAliveTimer();

                if (_writer != null)
                {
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
                lock (this)
                {
                    if (_socketListener != null)
                    {
                        _socketListener.Dispose();
                        _socketListener = null;
                    }

                    if (_socket != null)
                    {
                        _socket.Dispose();
                        _socket = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Socket Exception : " + ex.Message);
            }

            if (wasConnected && Disconnected != null)
            {
                Disconnected(this, null);
            }
        }
    }
}
