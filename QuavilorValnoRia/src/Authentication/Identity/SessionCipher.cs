/*
 * Base class for symmetric session encryption. The constructor splits the session key into key and
 * IV halves and, when a key is present, asks the subclass for one encryption cipher and one
 * decryption cipher. Those two ciphers are reused for every call. Without a key, every method
 * returns its input unchanged.
 */
using Org.BouncyCastle.Crypto;
using Quavilor.Foundation.Diagnostics;
using System;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public abstract class SessionCipher
    {
        protected readonly byte[] key;
        protected readonly byte[] iv;

        IBufferedCipher encryptionCipher;
        IBufferedCipher decryptionCipher;

        protected abstract IBufferedCipher GetEncryptionCipher();
        protected abstract IBufferedCipher GetDecryptionCipher();
        
        public bool IsSessionKeyExist
        {
            get;
            private set;
        } = false;

        readonly object encryptionLock = new object();
        readonly object decryptionLock = new object();

        /// <summary>
        /// The base constructor calls the abstract cipher factories, so a subclass's implementation
        /// runs before its own constructor body. It can rely on key and iv, which are already set,
        /// but not on its own fields.
        /// </summary>
        protected SessionCipher(byte[] sessionKey)
        {
            GetKeyIvFromKeySource(sessionKey, out key, out iv);

            if ((key == null) || (iv == null))
            {
                LogManager.Instance.Write("No session key");
                return;
            }

            IsSessionKeyExist = true;

            encryptionCipher = GetEncryptionCipher();
            decryptionCipher = GetDecryptionCipher();
        }

        /// <summary>
        /// Splits the source in half: the first half is the key and the second is the IV. A 32-byte
        /// source gives 16 bytes each; with an odd length such as 33, each half is 16 bytes and the
        /// last byte is unused.
        /// </summary>
        void GetKeyIvFromKeySource(byte[] keySource, out byte[] key, out byte[] iv)
        {
            if (keySource == null)
            {
                key = null;
                iv = null;
                return;
            }

            key = new byte[keySource.Length / 2];
            iv = new byte[keySource.Length / 2];

            Array.Copy(keySource, 0, key, 0, key.Length);
            Array.Copy(keySource, key.Length, iv, 0, iv.Length);
        }

        /// <summary>
        /// DoFinal finishes the message and resets the cipher for the next one. The lock serialises
        /// use of the shared cipher, while decryption has its own lock and can run at the same
        /// time. Null data is returned as is.
        /// </summary>
        public byte[] EncryptData(byte[] data)
		{
            byte[] encryptedData = null;

            lock (encryptionLock)
            {
                encryptedData = (data != null && encryptionCipher != null) ? encryptionCipher.DoFinal(data) : data;
            }

            return encryptedData;
        }

        /// <summary>
        /// ProcessBytes continues a stream without finishing it, so the output may be shorter than
        /// the input, or null, while bytes wait in the buffer for a later call.
        /// </summary>
        public byte[] EncryptPartialData(byte[] data)
        {
            byte[] encryptedData = null;

            lock (encryptionLock)
            {
                encryptedData = (data != null && encryptionCipher != null) ? encryptionCipher.ProcessBytes(data) : data;
            }

            return encryptedData;
        }

        /// <summary>
        /// Mirrors EncryptData under the decryption lock, with the same passthrough when there is
        /// no key.
        /// </summary>
        public byte[] DecryptData(byte[] data)
        {
            byte[] decryptedData = null;

            lock (decryptionLock)
            {
                decryptedData = (data != null && decryptionCipher != null) ? decryptionCipher.DoFinal(data) : data;
            }

            return decryptedData;
        }

        public byte[] DecryptPartialData(byte[] data)
        {
            byte[] decryptedData = null;

            lock (decryptionLock)
            {
                decryptedData = (data != null && decryptionCipher != null) ? decryptionCipher.ProcessBytes(data) : data;
            }

            return decryptedData;
        }
    }
}
