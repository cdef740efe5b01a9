using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Windows.Data.Json;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace Quavilor.Tests.Authentication
{
    /// <summary>
    /// The phone, played by a test on 127.0.0.1 at a free port: it reads the PC's frames (tag, subtag, big-endian
    /// length, JSON) and answers them as the phone does, deriving its keys with the same ECDH P-256 agreement,
    /// SHA-512 split and HMAC-SHA256 as the PC.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private NetworkStream _stream;

        public TestPhone(string deviceId = "A1B2C3D4", ulong bluetoothAddress = 0xA4C3F0E1B2D5)
        {
            DeviceId = deviceId;
            BluetoothAddress = bluetoothAddress;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public string DeviceId { get; }

        public ulong BluetoothAddress { get; }

        public string Name => "Phone " + DeviceId;

        /// <summary>The Bluetooth address as "AA:BB:CC:DD:EE:FF".</summary>
        public string Mac => string.Join(":", Enumerable.Range(0, 6).Select(i => BluetoothAddress.ToString("X12").Substring(i * 2, 2)));

        public int Port { get; }

        /// <summary>The ECDH secret as the phone computed it.</summary>
        public byte[] Secret { get; private set; }

        public byte[] DeviceKey { get; private set; }

        public byte[] AuthKey { get; private set; }

        /// <summary>The passkey the phone shows: the low 32 bits of the secret, mod 10^6.</summary>
        public string Passkey { get; private set; }

        /// <summary>The session key the phone derived in the last authentication.</summary>
        public byte[] SessionKey { get; private set; }

        /// <summary>What the PC sent with its last pin confirmation.</summary>
        public ConfirmPinResultType PcPinConfirmation { get; private set; }

        /// <summary>Accepts the PC's next connection; the phone then reads and answers on it.</summary>
        public async Task<NetworkStream> AcceptAsync(int milliseconds = 15000)
        {
            var accept = _listener.AcceptTcpClientAsync();
            if (await Task.WhenAny(accept, Task.Delay(milliseconds)) != accept) throw new TimeoutException("The PC did not connect.");
            _clients.Add(accept.Result);
            return _stream = accept.Result.GetStream();
        }

        /// <summary>Connects to the PC's listener on the port, retrying until it listens or the time is up.</summary>
        public async Task ConnectAsync(int port, int milliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    _clients.Add(client);
                    _stream = client.GetStream();
                    return;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    client.Close();
                    await Task.Delay(50);
                }
            }
        }

        /// <summary>The phone takes no more connections: its port is free for a listener of the PC's.</summary>
        public void StopListening()
        {
            _listener.Stop();
        }

        /// <summary>The phone loses its keys (as after a reset): it answers with other ones.</summary>
        public void ForgetKeys()
        {
            AuthKey = new byte[32];
            DeviceKey = new byte[32];
            new SecureRandom().NextBytes(AuthKey);
            new SecureRandom().NextBytes(DeviceKey);
        }

        /// <summary>The phone closes the current connection.</summary>
        public void HangUp()
        {
            _clients.Last().Close();
        }

        /// <summary>Switches to a connection accepted before.</summary>
        public void Use(NetworkStream stream)
        {
            _stream = stream;
        }

        /// <summary>True when the PC closes the current connection within the time given.</summary>
        public async Task<bool> IsClosedByPcAsync(int milliseconds)
        {
            var read = _stream.ReadAsync(new byte[1], 0, 1);
            return await Task.WhenAny(read, Task.Delay(milliseconds)) == read && read.Result == 0;
        }

        /// <summary>Reads one frame; gives its subtag and JSON.</summary>
        public async Task<Tuple<SubTagType, string>> ReadAsync()
        {
            var header = await ReadExactly(4);
            Assert(header[0] == (byte)TagType.Cdf, "tag " + header[0]);
            var body = await ReadExactly((header[2] << 8) | header[3]);
            return Tuple.Create((SubTagType)header[1], Encoding.UTF8.GetString(body));
        }

        private async Task<byte[]> ReadExactly(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                var read = _stream.ReadAsync(buffer, offset, count - offset);
                if (await Task.WhenAny(read, Task.Delay(5000)) != read) throw new TimeoutException("The PC sent nothing.");
                if (read.Result == 0) throw new EndOfStreamException("The PC closed the connection.");
                offset += read.Result;
            }
            return buffer;
        }

        public Task SendAsync(SubTagType subTag, StatusCode statusCode, JsonObject body)
        {
            var packet = new ResponsePacket(TagType.Cdf, subTag, statusCode, new Body(body), DeviceId, BluetoothAddress, Name, 13);
            var bytes = packet.ToCommandBytes();
            return _stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>Answers the PC's registration request with this status; a wrong challenge answer when asked.</summary>
        public async Task AnswerRegistrationAsync(bool wrongChallenge = false, StatusCode status = StatusCode.Success)
        {
            var frame = await ReadAsync();
            Assert(frame.Item1 == SubTagType.RegistrationRequest, "subtag " + frame.Item1);
            var request = JsonDataSerializer.Deserialize<RequestPacket>(frame.Item2);
            var body = JsonDataSerializer.Deserialize<CdfRegistrationRequestBody>(request.Body);

            var curve = NistNamedCurves.GetByName("P-256");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed()), new SecureRandom()));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            var agreement = new ECDHBasicAgreement();
            agreement.Init(keyPair.Private);
            var secret = agreement.CalculateAgreement(PublicKeyFactory.CreateKey(Convert.FromBase64String(body.PublicKey)));

            // As both sides keep it (EcdhHelper.GetSecret for a phone): the signed big-endian form, a 33rd sign
            // byte dropped, a shorter secret left as it is.
            var signedSecret = secret.ToByteArray();
            Secret = signedSecret.Length == 33 ? Sub(signedSecret, 1, 32) : signedSecret;
            var keys = SHA512.Create().ComputeHash(Secret);
            DeviceKey = Sub(keys, 0, 32);
            AuthKey = Sub(keys, 32, 32);
            Passkey = secret.Mod(BigInteger.Two.Pow(32)).Mod(BigInteger.Ten.Pow(6)).ToString(10);

            var challengeAnswer = Hmac(Secret, Convert.FromBase64String(body.Challenge));
            if (wrongChallenge) challengeAnswer[0] ^= 0xFF;

            var answer = new JsonObject();
            answer.SetNamedValue("publicKey", JsonValue.CreateStringValue(Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetEncoded())));
            answer.SetNamedValue("challenge", JsonValue.CreateStringValue(Convert.ToBase64String(challengeAnswer)));
            answer.SetNamedValue("deviceType", JsonValue.CreateNumberValue((int)DeviceType.Phone));
            await SendAsync(SubTagType.RegistrationResponse, status, answer);
        }

        /// <summary>Reads the PC's pin confirmation and answers with the phone user's choice.</summary>
        public async Task AnswerPinConfirmationAsync(bool accept)
        {
            var frame = await ReadAsync();
            Assert(frame.Item1 == SubTagType.PinConfirmResponse, "subtag " + frame.Item1);
            var packet = JsonDataSerializer.Deserialize<ResponsePacket>(frame.Item2);
            PcPinConfirmation = new CdfPinConfirmResponseBody(packet.Body).ConfirmPinResult;

            var answer = new JsonObject();
            answer.SetNamedValue("confirmPinResult", JsonValue.CreateNumberValue((uint)(accept ? ConfirmPinResultType.OK : ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_USERCANCELED)));
            await SendAsync(SubTagType.PinConfirmResponse, accept ? StatusCode.PinConfirmed : StatusCode.PinCanceled, answer);
        }

        /// <summary>
        /// Answers the PC's authentication request with the keys it holds: it checks the PC's HMAC, takes the PC's
        /// session key, sends its own (AES-CBC under the auth key) with the device and session HMACs.
        /// </summary>
        public async Task AnswerAuthenticationAsync(CdfAuthenticationResultType result = CdfAuthenticationResultType.OK, bool wrongSessionHmac = false)
        {
            await AnswerAuthenticationAsync(await ReadAuthenticationRequestAsync(), result, wrongSessionHmac);
        }

        public async Task<CdfAuthenticationRequestBody> ReadAuthenticationRequestAsync()
        {
            var frame = await ReadAsync();
            Assert(frame.Item1 == SubTagType.AuthenticationRequest, "subtag " + frame.Item1);
            var request = JsonDataSerializer.Deserialize<RequestPacket>(frame.Item2);
            return JsonDataSerializer.Deserialize<CdfAuthenticationRequestBody>(request.Body);
        }

        /// <summary>True when the PC's HMAC of the request was made with this phone's auth key.</summary>
        public bool IsForThisPhone(CdfAuthenticationRequestBody body)
        {
            var nonces = Join(Convert.FromBase64String(body.SrvNonce), Convert.FromBase64String(body.DkNonce), Convert.FromBase64String(body.SkNonce));
            return Equal(Hmac(AuthKey, nonces), Convert.FromBase64String(body.SrvHmac));
        }

        public async Task AnswerAuthenticationAsync(CdfAuthenticationRequestBody body, CdfAuthenticationResultType result = CdfAuthenticationResultType.OK, bool wrongSessionHmac = false)
        {
            var authKey = AuthKey;
            var serviceNonce = Convert.FromBase64String(body.SrvNonce);
            var deviceNonce = Convert.FromBase64String(body.DkNonce);
            var sessionNonce = Convert.FromBase64String(body.SkNonce);

            var answer = new JsonObject();
            if (!IsForThisPhone(body) && result == CdfAuthenticationResultType.OK) result = CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_HMAC_INVALID;
            if (result != CdfAuthenticationResultType.OK)
            {
                answer.SetNamedValue("errorCode", JsonValue.CreateNumberValue((uint)result));
            }
            else
            {
                var cipher = SessionKeyManager.Create(authKey);
                var pcSessionKey = cipher.DecryptData(Convert.FromBase64String(body.EncryptedSessionKey));
                var phoneSessionKey = new byte[32];
                new SecureRandom().NextBytes(phoneSessionKey);
                SessionKey = SessionKeyGenerator.CreateSessionKey(phoneSessionKey, pcSessionKey);

                var deviceHmac = Hmac(DeviceKey, Join(serviceNonce, deviceNonce, sessionNonce));
                var sessionHmac = Hmac(authKey, Join(deviceHmac, sessionNonce));
                if (wrongSessionHmac) sessionHmac[0] ^= 0xFF;
                answer.SetNamedValue("errorCode", JsonValue.CreateNumberValue((uint)CdfAuthenticationResultType.OK));
                answer.SetNamedValue("dkHMAC", JsonValue.CreateStringValue(Convert.ToBase64String(deviceHmac)));
                answer.SetNamedValue("skHMAC", JsonValue.CreateStringValue(Convert.ToBase64String(sessionHmac)));
                answer.SetNamedValue("sessionKey", JsonValue.CreateStringValue(Convert.ToBase64String(cipher.EncryptData(phoneSessionKey))));
            }
            await SendAsync(SubTagType.AuthenticationResponse, StatusCode.Success, answer);
        }

        public static byte[] Hmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(data);
        }

        private static byte[] Join(params byte[][] parts)
        {
            var stream = new MemoryStream();
            foreach (var part in parts) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }

        private static byte[] Sub(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            Array.Copy(source, offset, result, 0, count);
            return result;
        }

        private static bool Equal(byte[] a, byte[] b) => Convert.ToBase64String(a) == Convert.ToBase64String(b);

        private static void Assert(bool condition, string what)
        {
            if (!condition) throw new InvalidDataException("Unexpected frame: " + what);
        }

        public void Dispose()
        {
            foreach (var client in _clients) client.Close();
            _listener.Stop();
        }

        private sealed class Body : IRequestBodyPacket
        {
            private readonly JsonObject _json;

            public Body(JsonObject json)
            {
                _json = json;
            }

            public string ToJson() => _json.Stringify();
        }
    }
}
