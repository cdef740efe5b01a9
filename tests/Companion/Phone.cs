using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quavilor.ValnoRia.Connection.Bluetooth;

namespace Quavilor.Tests.Companion
{
    /// <summary>
    /// The phone, played by a test over the RFCOMM stand-in (loopback TCP): it speaks the authentication protocol's
    /// frames (tag, sub tag, big-endian length, JSON) and keeps the keys that a registration gives it.
    /// </summary>
    internal sealed class Phone
    {
        public const ulong BluetoothAddress = 0x1234569ABCDE;
        public const string Name = "Test Phone";

        private const byte TagCdf = 1;
        public const byte RegistrationRequest = 0x75;
        public const byte RegistrationResponse = 0x76;
        public const byte AuthenticationRequest = 0x78;
        public const byte AuthenticationResponse = 0x79;

        /// <summary>The phone's device id: the first 4 bytes of SHA-256 of its address, as the PC derives it.</summary>
        public static string DeviceId => BluetoothConnection.GetDeviceIdFromBluetoothAddress(BluetoothAddress);

        public static string Mac => string.Join(":", Enumerable.Range(0, 6).Select(i => BluetoothAddress.ToString("X12").Substring(i * 2, 2)));

        public byte[] DeviceKey { get; private set; }

        public byte[] AuthKey { get; private set; }

        /// <summary>Answers a registration request on the stream: ECDH on P-256, the challenge signed with the secret.</summary>
        public void AnswerRegistration(Stream stream)
        {
            var request = Read(stream, RegistrationRequest);
            var body = JObject.Parse((string)request["body"]);

            var generator = new ECKeyPairGenerator();
            var curve = NistNamedCurves.GetByName("P-256");
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            var agreement = new ECDHBasicAgreement();
            agreement.Init(pair.Private);
            var secret = agreement.CalculateAgreement(PublicKeyFactory.CreateKey(Convert.FromBase64String((string)body["publicKey"]))).ToByteArray();
            if (secret.Length == 33)
            {
                secret = secret.Skip(1).ToArray();
            }

            byte[] keys;
            using (var sha = SHA512.Create()) keys = sha.ComputeHash(secret);
            DeviceKey = keys.Take(32).ToArray();
            AuthKey = keys.Skip(32).ToArray();

            var responseBody = new JObject
            {
                ["publicKey"] = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded()),
                ["challenge"] = Convert.ToBase64String(Hmac(secret, Convert.FromBase64String((string)body["challenge"]))),
                ["deviceType"] = 0,
                ["companionName"] = Name,
            };
            Write(stream, RegistrationResponse, responseBody);
        }

        /// <summary>
        /// Answers an unlock request: the device HMAC under the device key of (service | device | session nonce) and
        /// the session HMAC under the auth key of (device HMAC | session nonce).
        /// </summary>
        public void AnswerAuthentication(Stream stream, byte[] deviceKey)
        {
            var request = Read(stream, AuthenticationRequest);
            var body = JObject.Parse((string)request["body"]);
            var sessionNonce = Convert.FromBase64String((string)body["skNonce"]);
            var deviceHmac = Hmac(deviceKey, Convert.FromBase64String((string)body["srvNonce"])
                .Concat(Convert.FromBase64String((string)body["dkNonce"])).Concat(sessionNonce).ToArray());
            var sessionHmac = Hmac(AuthKey, deviceHmac.Concat(sessionNonce).ToArray());
            Write(stream, AuthenticationResponse, new JObject
            {
                ["errorCode"] = 0,
                ["dkHMAC"] = Convert.ToBase64String(deviceHmac),
                ["skHMAC"] = Convert.ToBase64String(sessionHmac),
            });
        }

        private static byte[] Hmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(data);
        }

        private static JObject Read(Stream stream, byte subTag)
        {
            var header = ReadExactly(stream, 4);
            var json = Encoding.UTF8.GetString(ReadExactly(stream, (header[2] << 8) | header[3]));
            if (header[0] != TagCdf || header[1] != subTag)
            {
                throw new InvalidDataException($"Unexpected frame {header[0]}/{header[1]:x2}: {json}");
            }
            return JObject.Parse(json);
        }

        private static void Write(Stream stream, byte subTag, JObject body)
        {
            var packet = new JObject
            {
                ["statusCode"] = 7200,
                ["body"] = body.ToString(Newtonsoft.Json.Formatting.None),
                ["VERSION"] = 13,
                ["deviceID"] = DeviceId,
                ["MACAddress"] = Mac,
                ["deviceName"] = Name,
                ["deviceType"] = 0,
            };
            var bytes = Encoding.UTF8.GetBytes(packet.ToString(Newtonsoft.Json.Formatting.None));
            var frame = new byte[] { TagCdf, subTag, (byte)(bytes.Length >> 8), (byte)bytes.Length }.Concat(bytes).ToArray();
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        /// <summary>A free loopback TCP port for the RFCOMM stand-in.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Connects to the PC's RFCOMM listener, retrying until it listens or the time is up.</summary>
        public static async Task<TcpClient> ConnectAsync(int port, int timeoutMilliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 5000;
                    return client;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    client.Close();
                    await Task.Delay(50);
                }
            }
        }
    }
}
