using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Notification.DataContracts;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace Quavilor.Tests.Support
{
    /// <summary>A command as the phone received it from the PC: the decrypted JSON and its parsed message.</summary>
    public sealed class PhoneMessage
    {
        public PhoneMessage(string json)
        {
            Json = json;
            try
            {
                Message = FlowMessage.FromJsonString(json);
            }
            catch (Exception)
            {
                Message = null;
            }
        }

        public string Json { get; }

        /// <summary>The parsed message; null when the JSON does not parse.</summary>
        public FlowMessage Message { get; }

        public string Cmd => Message?.Cmd;
    }

    /// <summary>
    /// The phone, played by a test over loopback. It listens on 127.0.0.1 at a free port and is reached by the PC's
    /// notification session (RFCommSession): over Bluetooth through the RFCOMM stand-in's port (QUAVILOR_RFCOMM_PORT,
    /// with the phone added as a paired Bluetooth device), or over Wi-Fi/USB through the TCP path
    /// (ValnoRiaSettings.NotificationPortNumber, the phone's address 127.0.0.1). It speaks the phone's side of the
    /// protocol: frames [int32 BE total length][int16 BE type 1][int32 BE body length][body], the body the UTF-8 JSON
    /// encrypted with the session key as the PC's SessionKeyManager does it; FF FD/FF FE keep-alive markers are skipped.
    /// Before the PC starts its session, the phone leaves in the settings the authenticated device with its session
    /// key, as the store app does after authentication; Dispose puts the settings back as it found them.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public const string DefaultDeviceId = "quavilor-test-phone";
        public const string DefaultName = "Test Phone";
        public const ulong DefaultBluetoothAddress = 0x0A1B2C3D4E5FUL;
        private const string RfcommPortVariable = "QUAVILOR_RFCOMM_PORT";

        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private readonly BlockingCollection<PhoneMessage> _received = new BlockingCollection<PhoneMessage>();
        private readonly SemaphoreSlim _connections = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _disconnections = new SemaphoreSlim(0);
        private readonly List<Action> _restore = new List<Action>();
        private SessionKeyManager _cipher;
        private TcpClient _client;
        private int _disposed;

        private Phone(string name, byte[] sessionKey)
        {
            Name = name;
            SessionKey = sessionKey;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        /// <summary>The loopback port the phone listens on.</summary>
        public int Port { get; }

        public string Name { get; }

        /// <summary>The session key (key then IV, 16 bytes each) the phone and the PC share; null sends plain JSON.</summary>
        public byte[] SessionKey { get; }

        /// <summary>The authenticated device the phone left in the settings.</summary>
        public AuthenticatedDeviceInfo Device { get; private set; }

        /// <summary>Whether the PC is connected to the phone now (a connection the PC closed no longer counts).</summary>
        public bool IsConnected
        {
            get { lock (_lock) return _client != null; }
        }

        /// <summary>32 random bytes: an AES-128 key and its IV, as the authentication's HMAC-SHA256 gives them.</summary>
        public static byte[] NewSessionKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return key;
        }

        /// <summary>
        /// Puts an authenticated device in the settings as the store app leaves it after authentication
        /// (AuthenticationLocalSettings.AuthenticatedDevice, with its session key); the session's MAC is remoteAddress.
        /// </summary>
        public static AuthenticatedDeviceInfo Authenticate(string remoteAddress, byte[] sessionKey, string deviceId = DefaultDeviceId, string localAddress = "127.0.0.1")
        {
            var device = new AuthenticatedDeviceInfo(deviceId, localAddress, remoteAddress, sessionKey, DeviceKind.Phone);
            AuthenticationLocalSettings.AuthenticatedDevice = device;
            return device;
        }

        /// <summary>
        /// A phone paired over Bluetooth: added as a paired Bluetooth device, reached through the RFCOMM stand-in's
        /// port, and authenticated with its Bluetooth address as the session's MAC.
        /// </summary>
        public static Phone ListenOverBluetooth(byte[] sessionKey, ulong bluetoothAddress = DefaultBluetoothAddress, string name = DefaultName)
        {
            var phone = new Phone(name, sessionKey);
            phone.Remember();
            var previousPort = Environment.GetEnvironmentVariable(RfcommPortVariable);
            Environment.SetEnvironmentVariable(RfcommPortVariable, phone.Port.ToString());
            phone._restore.Add(() => Environment.SetEnvironmentVariable(RfcommPortVariable, previousPort));
            var device = BluetoothDevice.Add(bluetoothAddress, name);
            phone._restore.Add(() => DeviceInformation.Remove(device.Id));
            ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
            phone.Start(bluetoothAddress.ToString("X12"));
            return phone;
        }

        /// <summary>
        /// A phone on the same network (Wi-Fi), or over USB: reached by TCP at 127.0.0.1 on the notification port
        /// setting, its name from the phone name setting.
        /// </summary>
        public static Phone ListenOverTcp(byte[] sessionKey, ValnoRiaConnectionType connectionType = ValnoRiaConnectionType.WiFi, string name = DefaultName)
        {
            var phone = new Phone(name, sessionKey);
            phone.Remember();
            ValnoRiaSettings.ValnoRiaConnectionType = connectionType;
            ValnoRiaSettings.NotificationPortNumber = phone.Port;
            ValnoRiaSettings.PhoneDeviceName = name;
            phone.Start(IPAddress.Loopback.ToString());
            return phone;
        }

        private void Remember()
        {
            var device = AuthenticationLocalSettings.AuthenticatedDevice;
            var connectionType = ValnoRiaSettings.ValnoRiaConnectionType;
            var port = global::Quavilor.Storage.LocalSettings.GetLocalSettings("NotificationPortNumber");
            var phoneName = global::Quavilor.Storage.LocalSettings.GetLocalSettings("PhoneDeviceName");
            _restore.Add(() =>
            {
                AuthenticationLocalSettings.AuthenticatedDevice = device;
                global::Quavilor.Storage.LocalSettings.SetLocalSettings("ValnoRiaConnectionType", (int)connectionType);
                global::Quavilor.Storage.LocalSettings.SetLocalSettings("NotificationPortNumber", port);
                global::Quavilor.Storage.LocalSettings.SetLocalSettings("PhoneDeviceName", phoneName);
            });
        }

        private void Start(string remoteAddress)
        {
            Device = Authenticate(remoteAddress, SessionKey);
            // The PC's own cipher, made from the same settings as the PC's session makes it.
            _cipher = SessionKeyManager.Create();
        }

        private async Task AcceptLoop()
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    continue;
                }
                client.NoDelay = true;
                lock (_lock)
                {
                    _client?.Close();
                    _client = client;
                }
                var reading = Task.Run(() => ReadLoop(client));
                _connections.Release();
            }
        }

        private void ReadLoop(TcpClient client)
        {
            var buffer = new List<byte>();
            var chunk = new byte[8192];
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    int read = stream.Read(chunk, 0, chunk.Length);
                    if (read <= 0) break;
                    for (int i = 0; i < read; i++) buffer.Add(chunk[i]);
                    while (TakeFrame(buffer))
                    {
                    }
                }
            }
            catch (Exception)
            {
                // The connection ended (closed by either side).
            }
            lock (_lock)
            {
                if (_client == client) _client = null;
            }
            client.Close();
            _disconnections.Release();
        }

        /// <summary>Takes one keep-alive marker or one whole frame from the head of the buffer; false when it needs more.</summary>
        private bool TakeFrame(List<byte> buffer)
        {
            if (buffer.Count >= 2 && buffer[0] == 0xFF && (buffer[1] == 0xFD || buffer[1] == 0xFE))
            {
                buffer.RemoveRange(0, 2);
                return true;
            }
            if (buffer.Count < 10) return false;
            var bytes = buffer.ToArray();
            int total = ReadInt32(bytes, 0);
            if (total < 10)
            {
                // Not a frame: nothing after it can be trusted.
                buffer.Clear();
                return false;
            }
            if (bytes.Length < total) return false;
            var body = new byte[total - 10];
            Array.Copy(bytes, 10, body, 0, body.Length);
            buffer.RemoveRange(0, total);
            _received.Add(new PhoneMessage(Encoding.UTF8.GetString(_cipher.DecryptData(body))));
            return true;
        }

        private static int ReadInt32(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static void WriteBigEndian(Stream stream, long value, int size)
        {
            for (int i = size - 1; i >= 0; i--) stream.WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>Waits for the PC to connect (the next connection after the last one waited for).</summary>
        public bool WaitForConnection(int timeoutMilliseconds = 15000)
        {
            return _connections.Wait(timeoutMilliseconds);
        }

        /// <summary>Waits for a connection to end (the next end after the last one waited for), by either side.</summary>
        public bool WaitForDisconnection(int timeoutMilliseconds = 15000)
        {
            return _disconnections.Wait(timeoutMilliseconds);
        }

        /// <summary>The frame the phone sends for this JSON: encrypted with the session key, with its header.</summary>
        public byte[] Frame(string json)
        {
            var body = _cipher.EncryptData(Encoding.UTF8.GetBytes(json));
            using (var stream = new MemoryStream())
            {
                WriteBigEndian(stream, 10 + body.Length, 4);
                WriteBigEndian(stream, 1, 2);
                WriteBigEndian(stream, body.Length, 4);
                stream.Write(body, 0, body.Length);
                return stream.ToArray();
            }
        }

        /// <summary>Sends a command (its JSON) to the PC in one frame.</summary>
        public void Send(string json)
        {
            SendRaw(Frame(json));
        }

        public void Send(FlowMessage message)
        {
            Send(JsonDataSerializer.Serialize(message));
        }

        /// <summary>Sends a command by name with a body and a result, at the phone's protocol version.</summary>
        public void Send(string cmd, FlowMessageBody body, string result = null, int version = 11)
        {
            Send(new FlowMessage { Cmd = cmd, Body = body, Result = result, ProtocolVersion = version });
        }

        /// <summary>Writes the bytes as they are (part of a frame, several frames, or a bad frame).</summary>
        public void SendRaw(byte[] bytes)
        {
            TcpClient client;
            lock (_lock) client = _client;
            if (client == null) throw new InvalidOperationException("The PC is not connected.");
            var stream = client.GetStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>The next command the PC sends with this CMD (others before it are skipped); null when none comes in time.</summary>
        public PhoneMessage WaitFor(string cmd, int timeoutMilliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            PhoneMessage message;
            while (_received.TryTake(out message, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (message.Cmd == cmd) return message;
            }
            return null;
        }

        /// <summary>The next command the PC sends, whatever it is; null when none comes in time.</summary>
        public PhoneMessage Next(int timeoutMilliseconds = 15000)
        {
            PhoneMessage message;
            return _received.TryTake(out message, timeoutMilliseconds) ? message : null;
        }

        /// <summary>Drops the connection, as a phone that goes out of range; the phone keeps listening.</summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                _client?.Close();
                _client = null;
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _listener.Stop(); } catch (Exception) { }
            Disconnect();
            for (int i = _restore.Count - 1; i >= 0; i--)
            {
                try { _restore[i](); } catch (Exception) { }
            }
        }
    }
}
