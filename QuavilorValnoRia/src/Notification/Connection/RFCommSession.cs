/*
 * Keeps one client connection to a device, either over Bluetooth RFCOMM or over a host name and
 * notification port for USB and Wi-Fi, and passes length-prefixed messages from it to PacketReady
 * subscribers. Start resolves the target, opens _socket and _writer, raises Connected and launches
 * the ReceivePacket loop. A failed connect, a failed send or the end of the receive loop calls
 * Dispose and then Reconnect, which schedules a periodic timer that calls Start again. For USB and
 * Wi-Fi, the timer first runs a UDP device watcher to learn the current port. _needRetry and
 * _needDisconnect are set by Start and Stop and are checked between awaits, so a Stop call ends
 * both pending attempts and further retries.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Foundation.Security.Permission;
using Quavilor.Foundation.Util;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using Quavilor.ValnoRia.Connection.Udp;
using Quavilor.ValnoRia.Notification.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.UI.Core;

namespace Quavilor.ValnoRia.Notification.Connection
{
    /// <summary>
    /// A session is bound to one service UUID for its whole lifetime. The connection state flags
    /// and the keep-alive helpers come from ConnectionBase.
    /// </summary>
    public class RFCommSession : ConnectionBase
    {
        #region Public Members
        /// <summary>
        /// The handler gets a reader over every buffered byte, starting at the first unconsumed
        /// message. Returning true means a message was consumed and the reader's position marks how
        /// many bytes to drop. Returning false means the loop waits for more data.
        /// </summary>
        public event MyEventHandler PacketReady;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        /// <summary>
        /// Holds the address or host string passed to Start, and timer-driven reconnects reuse it.
        /// </summary>
        public string Mac { get { return _mac; } set { _mac = value; } }
        /// <summary>
        /// These are static, so their values are shared by every session instance.
        /// </summary>
        public static string DeviceId { get; set; }
        public static string DeviceName { get; set; }
        public static string LocalHostName { get; set; }
        public ValnoRiaConnectionType ConnectionType { get; set; }
        public string SdpServiceName = "Bluetooth Rfcomm Chat Service";
        /// <summary>
        /// The boolean result tells ReceivePacket whether a message was consumed.
        /// </summary>
        public delegate Task<bool> MyEventHandler(BinaryReader br, string mac);
        #endregion Public Members
        #region  Private Members
        private StreamSocket _socket;
        private DataWriter _writer;
        private RfcommServiceProvider _rfcommProvider;
        private StreamSocketListener _socketListener;

        /// <summary>
        /// The string is kept because the Bluetooth branch of Start uses it, wrapped in braces, as
        /// the connect port.
        /// </summary>
        private string _serviceUuidstring;
        private Guid _serviceUuid;
        private const byte SdpServiceNameAttributeType = (4 << 3) | 5;
        private const UInt16 SdpServiceNameAttributeId = 0x100;
        /// <summary>
        /// A non-null timer means a reconnection cycle is pending, and Reconnect uses this to avoid
        /// starting a second one.
        /// </summary>
        private ThreadPoolTimer _timer;
        private String _mac;
        /// <summary>
        /// Start sets this to true before connecting and Stop sets it to false. Reconnect and every
        /// timer tick check it before retrying.
        /// </summary>
        private bool _needRetry;
        /// <summary>
        /// Stop sets this flag. Start checks it after each await so that an attempt already in
        /// flight is abandoned.
        /// </summary>
        private bool _needDisconnect;
        #endregion Private Members

        public RFCommSession(string serviceUuid)
        {
            _serviceUuidstring = serviceUuid;
            // Guid.Parse throws for a malformed UUID, so a bad value fails here rather than at
            // connect time.
            _serviceUuid = Guid.Parse(_serviceUuidstring);
        }

        public async Task Start(string bluetoothMac, ValnoRiaConnectionType connectionType)
        {
            LogManager.Instance.Write("bluetoothMac : " + bluetoothMac);

            IsConnecting = true;
            ConnectionType = connectionType;
            _mac = bluetoothMac;

            // The flag is cleared first so that an earlier Stop does not cancel this new attempt.
            _needDisconnect = false;

            try
            {
                DeviceInformationCollection deviceCollection = null;
                BluetoothDevice bluetoothDevice = null;
                ulong targetMac;
                HostName hostName = null;

                if (_needDisconnect)
                {
                    return;
                }

                SocketProtectionLevel protectionLevel = SocketProtectionLevel.PlainSocket;
                var port = string.Empty;

                // Setting this before any await means any failure below leads into the retry
                // timer.
                _needRetry = true;

                if (connectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    deviceCollection = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
                    IsKeepAlive = false;
                    // The MAC is read as hex, so "001A7DDA7113" becomes 0x001A7DDA7113. Non-hex
                    // text throws and goes to the catch, which schedules a retry.
                    targetMac = ulong.Parse(bluetoothMac, NumberStyles.HexNumber);
                    LogManager.Instance.Write("targetMac : " + targetMac);
                    LogManager.Instance.Write("deviceCollection count : " + deviceCollection.Count);
                    foreach (var device in deviceCollection)
                    {
                        if (BluetoothConnection.ExtractBluetoothAddressFromId(device.Id) == targetMac)
                        {
                            bluetoothDevice = null;

                            try
                            {
                                bluetoothDevice = await BluetoothDevice.FromIdAsync(device.Id);
                            }
                            catch (Exception x)
                            {
                                LogManager.Instance.Write("Exception : " + x.Message);
                                // Only this one HResult moves on to the next device. Any other
                                // exception falls through with bluetoothDevice still null.
                                if (x.HResult == -2147024809)
                                {
                                    continue;
                                }
                            }

                            if (_needDisconnect)
                            {
                                return;
                            }

                            // Both this check and the pairing check end the attempt without
                            // calling Reconnect, so no retry is scheduled.
                            if (bluetoothDevice == null)
                            {
                                LogManager.Instance.Write("bluetoothDevice is null");
                                Dispose();
                                return;
                            }
                          
                            if (!bluetoothDevice.DeviceInformation.Pairing.IsPaired)
                            {
                                Dispose();
                                return;
                            }

                            LogManager.Instance.Write("RFCommClient - chatService MAC = " + bluetoothDevice.BluetoothAddress.ToString("X"));

                            hostName = bluetoothDevice.HostName;
                            DeviceName = bluetoothDevice.Name;
                            // Only the first device that matches and passes these checks is used.
                            break;
                        }
                    }
                    port = "{" + _serviceUuidstring + "}";
                }
                else
                {
                    // In the USB and Wi-Fi case, the "mac" argument is a host name, and keep-alive
                    // traffic is turned on.
                    IsKeepAlive = true;
                    hostName = new HostName(bluetoothMac);
                    DeviceName = ValnoRiaSettings.PhoneDeviceName;
                    port = ValnoRiaSettings.NotificationPortNumber.ToString();
                }

                // An unmatched MAC also returns without a retry.
                if(hostName == null)
                {
                    LogManager.Instance.Write("RFCommClient - Can't found matching BT device : " + bluetoothMac);
                    Dispose();
                    return;
                }

                if (_needDisconnect)
                {
                    return;
                }

                // The reconnection timer is cancelled before connecting, so ticks do not launch
                // overlapping attempts while this one is running.
                StopTimer();

                // The lock keeps a single socket instance, and a socket that already exists is
                // reused.
                lock (this)
                {
                    if (_socket == null)
                    {
                        _socket = new StreamSocket();
                    }
                }

                LogManager.Instance.Write("RFCommClient - Try Connect Device = " + DeviceName + ", Host = " + hostName.DisplayName);

                if (protectionLevel != SocketProtectionLevel.PlainSocket)
                {
                    await _socket.ConnectAsync(hostName, port, protectionLevel);
                }
                else
                {
                    await _socket.ConnectAsync(hostName, port);
                }

                LocalHostName = _socket.Information.LocalAddress.DisplayName;

                // If Stop arrived during ConnectAsync, the newly opened socket is disposed instead
                // of being used.
                if (_needDisconnect)
                {
                    Dispose();
                    return;
                }

                // SendPacketAsync depends on this writer, and the timer tick treats a null writer
                // as not connected.
                _writer = new DataWriter(_socket.OutputStream);

                IsConnecting = false;
                IsConnected = true;
                if (Connected != null)
                {
                    Connected(this, null);
                }
                // ReceivePacket is async void, so it returns at its first await and the loop keeps
                // running in the background.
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
                switch ((uint)ex.HResult)
                {
                    case 0x80070103:
                        LogManager.Instance.Write("RFCommClient - *** No more data is available. (Exception from HRESULT: 0x80070103)");
                        break;
                    case 0x80070490:
                        //Element not found. (Exception from HRESULT: 0x80070490)
                        LogManager.Instance.Write("RFCommClient - *** Please verify that you are running the BluetoothRfcommChat server.");
                        LogManager.Instance.Write("RFCommClient - *** Element not found. (Exception from HRESULT: 0x80070490)");
                        break;
                }
                LogManager.Instance.Write("RFCommClient - InitRfcommClient ex = " + ex.Message);
                // After Dispose, Reconnect only arms the timer if _needRetry is still true.
                Dispose();

                Reconnect();

            }
        }

        /// <summary>
        /// This accepts a single incoming connection, then disposes the listener and makes the
        /// accepted socket the session's socket.
        /// </summary>
        private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            LogManager.Instance.Write("OnConnectionReceived");
            _socketListener.Dispose();
            _socketListener = null;

            _socket = args.Socket;
            ReceivePacket();
        }

        /// <summary>
        /// Reads until the stream ends or fails. Each message starts with a 4-byte big-endian
        /// length, and a message is handed on only once enough bytes are buffered for the handler
        /// to parse it.
        /// </summary>
        private async void ReceivePacket()
        {
            LogManager.Instance.Write("ReceivePacket");
            StopTimer();

            var reader = new DataReader(_socket.InputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            var needRetry = false;

            List<byte> buff = new List<byte>();

            while (true)
            {
                try
                {
                    // With Partial, the load finishes once any bytes arrive, up to 5000. A result
                    // of 0 means the peer closed the stream.
                    var length = await reader.LoadAsync(5 * 1000);

                    if (length == 0)
                    {
                        LogManager.Instance.Write("length is zero");
                        needRetry = true;
                        break;
                    }

                    byte[] packet = new byte[length];
                    reader.ReadBytes(packet);

                    if (IsKeepAlive)
                    {
                        // Any received data, keep-alive included, restarts the receive keep-alive
                        // timer. A chunk that held only keep-alive bytes is skipped.
                        StartReceivingKeepAliveTimer();
                        packet = RemoveKeepAlivePacket(packet);
                        if (packet.Length == 0)
                        {
                            continue;
                        }
                    }

                    buff.AddRange(packet);

                    bool process = false;
                    do
                    {
                        if (buff.Count == 0)
                            break;

                        byte[] readBuff = buff.ToArray();

                        if (readBuff.Length < 4)
                            break;

                        var buffLength = new byte[4];
                        Array.Copy(readBuff, buffLength, 4);
                        // Reversing the prefix lets BitConverter read it as big-endian on a
                        // little-endian host. For example, 00 00 00 10 becomes 10 00 00 00, which
                        // is 16.
                        Array.Reverse(buffLength);
                        var messageLength = BitConverter.ToInt32(buffLength, 0);

                        // The compared count includes the 4 prefix bytes, so the handler decides
                        // where a message ends.
                        if (readBuff.Length < messageLength)
                            break;

                        using (var dataStream = new MemoryStream(buff.ToArray()))
                        {
                            using (var reader2 = new BinaryReader(dataStream))
                            {
                                if (await PacketReady(reader2, _mac))
                                {
                                    process = true;
                                    // Only the bytes the handler read are removed, and the loop
                                    // runs again in case another full message is already buffered.
                                    buff.RemoveRange(0, (int)dataStream.Position);
                                }
                                else
                                {
                                    process = false;
                                }
                            }
                        }
                    } while (process);
                }
                catch (Exception ex2)
                {
                    LogManager.Instance.Write(ex2.StackTrace);
                    // Any read failure, including the abort raised when the socket is closed,
                    // requests a retry. After Stop, Reconnect still declines because _needRetry is
                    // false.
                    needRetry = true;

                    // The I/O operation has been aborted because of either a thread exit or an application request.
                    if (ex2.HResult == -2147023901)
                    {
                        LogManager.Instance.Write("Client Disconnected Successfully");
                    }

                    break;
                }
            }

            // The reader lets go of the socket's input stream once the loop has ended.
            reader.DetachStream();

            if (needRetry)
            {
                LogManager.Instance.Write("RFCommSession disconnected");
                Dispose();
                Reconnect();
            }
        }

        public void Stop()
        {
            LogManager.Instance.Write("Stop");
            // The flags are cleared before Dispose, so the receive loop and the timer see that no
            // retry is wanted.
            _needRetry = false;
            _needDisconnect = true;
            Dispose();
            StopTimer();
        }

        /// <summary>
        /// It is safe to call more than once, because it does nothing when no timer is set.
        /// </summary>
        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Cancel();
                _timer = null;
            }
        }

        /// <summary>
        /// Arms at most one timer, which fires every 15 seconds. A failure at t=0 leads to attempts
        /// at roughly 15 s, 30 s and so on, until a tick finds a writer or retry has been turned
        /// off.
        /// </summary>
        private void Reconnect()
        {
            LogManager.Instance.Write("Reconnect");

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
            else
            {
                LogManager.Instance.Write("Create new reconnection timer.");
                StopTimer();
                _timer = ThreadPoolTimer.CreatePeriodicTimer(_timer_Tick, TimeSpan.FromMilliseconds(TimeSpan.FromSeconds(15).TotalMilliseconds));
            }
        }

        /// <summary>
        /// Each tick either starts another attempt or, once _writer is set, stops the timer.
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
                    // DeviceId is filled in lazily from the authenticated device the first time it
                    // is needed.
                    DeviceId = Authentication.Identity.AuthenticationLocalSettings.AuthenticatedDevice?.DeviceId;
                }

                if(ConnectionType == ValnoRiaConnectionType.Usb)
                {
                    // The handler is removed before it is added, so repeated ticks never subscribe
                    // it twice.
                    UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
                    UdpConnection.Instance.DeviceFound += Instance_DeviceFound;
                    // For USB, the watcher is pointed at the loopback address.
                    UdpConnection.Instance.StartSpecificDeviceWatcher(DeviceId, "127.0.0.1");
                }
                else if(ConnectionType == ValnoRiaConnectionType.WiFi)
                {
                    UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
                    UdpConnection.Instance.DeviceFound += Instance_DeviceFound;
                    UdpConnection.Instance.StartSpecificDeviceWatcher(DeviceId, string.Empty);
                }
                else
                {
                    // For Bluetooth, the tick calls Start directly, and Start cancels this timer
                    // once it resolves a host.
                    await Start(_mac, ConnectionType);
                }
            }
            else
            {
                StopTimer();

            }
        }

        /// <summary>
        /// This handler runs once per watcher cycle: it unsubscribes itself and stops the watcher
        /// before it acts. A null result leaves the timer running so that a later tick can try
        /// again.
        /// </summary>
        private async void Instance_DeviceFound(object sender, ConnectionInformation e)
        {
            UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
            UdpConnection.Instance.StopSpecificDeviceWatcher();
            if (e != null)
            {
                // This updates the shared port setting that the non-Bluetooth branch of Start
                // reads.
                ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                await Task.Delay(100);
                await Start(_mac, ConnectionType);
            }
        }

        #region Send Packet
        /// <summary>
        /// Packets shorter than 2 bytes are dropped silently, and nothing is written while _socket
        /// is null. StoreAsync flushes the written bytes to the socket. Any failure disposes the
        /// session and schedules a reconnect.
        /// </summary>
        public override async Task SendPacketAsync(byte[] packet)
        {
            LogManager.Instance.Write("Length: " + packet.Length.ToString());

            try
            {
                if (packet.Length < 2)
                {
                    return;
                }

                if (_socket != null)
                {
                    _writer.WriteBytes(packet);
                    await _writer.StoreAsync();

                    if (IsKeepAlive)
                        if (packet[0] == 0xFF && packet[1] == 0xFE)
                        {
                            LogManager.Instance.Write("Keep alive packet is sent.");
                        }

                    LogManager.Instance.Write("SendData StoreAsync Completed");
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);

                Dispose();

                Reconnect();
            }
        }
        #endregion
    }
}
