/*
 * Splits one byte source into an AES key and IV, and encrypts or decrypts byte arrays with
 * BouncyCastle ciphers, either as whole messages or as a continuing stream. The parameterless
 * Create reads the source from the stored authenticated device's session key and uses CTR without
 * padding. Create(keySource) uses CBC with PKCS5 padding instead. Each direction has its own
 * cipher and lock, so encryption and decryption can run in parallel while calls in the same
 * direction are serialized. Without a source, every method returns its input unchanged.
 * CreateSessionKey derives bytes by HMAC-SHA256 and uses no instance state.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class SessionKeyManager
    {
        /// <summary>
        /// First half of the key source; _iv is the second half.
        /// </summary>
        private readonly Byte[] _key;
        private readonly Byte[] _iv;

        /// <summary>
        /// Stateful: ProcessBytes carries position or chaining across calls, while DoFinal
        /// completes the message and resets the cipher.
        /// </summary>
        private IBufferedCipher _encryptionCipher;
        private IBufferedCipher _decryptionCipher;

        /// <summary>
        /// True only when a non-null source was split. When false, both ciphers stay null and data
        /// passes through unchanged.
        /// </summary>
        public Boolean IsSessionKeyExist { get; private set; }

        public static SessionKeyManager Create()
        {
            return new SessionKeyManager();
        }

        public static SessionKeyManager Create(Byte[] keySource)
        {
            return new SessionKeyManager(keySource);
        }

        /// <summary>
        /// One lock per direction, because partial and final calls on a direction share one
        /// stateful cipher.
        /// </summary>
        private Object _encryptionLock = new Object();
        private Object _decryptionLock = new Object();

        private SessionKeyManager()
        {
            // Null when no device is stored, which yields a pass-through instance.
            Byte[] keySource = AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey;

            GetKeyIvFromKeySource(keySource, out _key, out _iv);
            
            if (_key != null && _iv != null)
            {
                IsSessionKeyExist = true;
                _encryptionCipher = InitializeAesCrtNoPaddingCipher(true, _key, _iv);
                _decryptionCipher = InitializeAesCrtNoPaddingCipher(false, _key, _iv);
            }
            else
            {
                LogManager.Instance.Write("No session key");
            }
        }

        private SessionKeyManager(Byte[] keySource)
        {
            GetKeyIvFromKeySource(keySource, out _key, out _iv);

            if (_key != null && _iv != null)
            {
                IsSessionKeyExist = true;
                _encryptionCipher = InitializeAesCbcPkcs5PaddingCipher(true, _key, _iv);
                _decryptionCipher = InitializeAesCbcPkcs5PaddingCipher(false, _key, _iv);
            }
            else
            {
                LogManager.Instance.Write("No key source");
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 keyed with remoteSessionKey over localSessionKey, giving 32 bytes.
        /// Swapping the arguments gives a different result. Returns null if either input is null.
        /// </summary>
        public Byte[] CreateSessionKey(Byte[] remoteSessionKey, Byte[] localSessionKey)
        {
            Byte[] result = null;

            if (remoteSessionKey != null && localSessionKey != null)
            {
                IBuffer sessionKeyBuffer =
                    CryptographicEngine.Sign(
                        MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256).CreateKey(remoteSessionKey.AsBuffer()),
                        localSessionKey.AsBuffer());

                if (sessionKeyBuffer != null)
                {
                    result = sessionKeyBuffer.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// DoFinal also emits whatever earlier EncryptPartialData calls left buffered, then resets,
        /// so the next message starts again from the initial IV.
        /// </summary>
        public Byte[] EncryptData(Byte[] data)
        {
            Byte[] result = null;

            lock (_encryptionLock)
            {
                if (data != null && _encryptionCipher != null)
                {
                    result = _encryptionCipher.DoFinal(data);
                }
                else
                {
                    result = data;
                }
            }
            return result;
        }

        /// <summary>
        /// Continues the stream without finishing. With CBC, bytes short of a full block are held
        /// back until a later call.
        /// </summary>
        public Byte[] EncryptPartialData(Byte[] data)
        {
            Byte[] result = null;

            lock (_encryptionLock)
            {
                if (data != null && _encryptionCipher != null)
                {
                    result = _encryptionCipher.ProcessBytes(data);
                }
                else
                {
                    result = data;
                }
            }

            return result;
        }

        /// <summary>
        /// With CBC, DoFinal strips the PKCS5 padding and throws if the padding is invalid.
        /// </summary>
        public Byte[] DecryptData(Byte[] encryptedData)
        {
            Byte[] result = null;

            lock (_decryptionLock)
            {
                if (encryptedData != null && _decryptionCipher != null)
                {
                    result = _decryptionCipher.DoFinal(encryptedData);
                }
                else
                {
                    result = encryptedData;
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors EncryptPartialData: the cipher keeps its position between calls, so chunks must
        /// arrive in order.
        /// </summary>
        public Byte[] DecryptPartialData(Byte[] encryptedData)
        {
            Byte[] result = null;

            lock (_decryptionLock)
            {
                if (encryptedData != null && _decryptionCipher != null)
                {
                    result = _decryptionCipher.ProcessBytes(encryptedData);
                }
                else
                {
                    result = encryptedData;
                }
            }

            return result;
        }

        /// <summary>
        /// The IV serves as the initial counter. Without padding, the output is as long as the
        /// input.
        /// </summary>
        private IBufferedCipher InitializeAesCrtNoPaddingCipher(Boolean forEncryption, Byte[] key, Byte[] iv)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CTR/NoPadding");

            cipher.Init(forEncryption, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));

            return cipher;
        }

        /// <summary>
        /// Output is padded to whole 16-byte blocks; for example, 20 bytes of input encrypt to 32.
        /// </summary>
        private IBufferedCipher InitializeAesCbcPkcs5PaddingCipher(Boolean forEncryption, Byte[] key, Byte[] iv)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/PKCS5Padding");

            cipher.Init(forEncryption, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));

            return cipher;
        }

        /// <summary>
        /// Splits keySource in half: 32 bytes give key bytes 0–15 and IV bytes 16–31, fitting
        /// AES-128 with a 16-byte IV. With an odd length such as 33, each half gets 16 bytes and
        /// the last byte is unused.
        /// </summary>
        private void GetKeyIvFromKeySource(Byte[] keySource, out Byte[] key, out Byte[] iv)
        {
            if (keySource != null)
            {
                key = new Byte[keySource.Length / 2];
                iv = new Byte[keySource.Length / 2];

                Array.Copy(keySource, 0, key, 0, key.Length);
                Array.Copy(keySource, key.Length, iv, 0, iv.Length);
            }
            else
            {
                key = null;
                iv = null;
            }
        }
    }
}
