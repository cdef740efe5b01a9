// Stand-in for the Windows Runtime namespace Windows.Security.Cryptography.DataProtection (reversible protection with AES and a key kept in the local folder).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography.DataProtection
{
    /// <summary>
    /// Protects data with AES-256-CBC and an HMAC-SHA256 tag, under a random key made once and kept in the file
    /// "DataProtection.key" of the local folder. Output: IV (16) | cipher text | tag (32).
    /// </summary>
    public sealed class DataProtectionProvider
    {
        private const string KeyFileName = "DataProtection.key";
        private static readonly object KeyLock = new object();

        private readonly string _descriptor;

        /// <summary>For unprotecting only.</summary>
        public DataProtectionProvider()
        {
        }

        /// <summary>For protecting to the given principal (e.g. "LOCAL=user").</summary>
        public DataProtectionProvider(string protectionDescriptor)
        {
            if (string.IsNullOrEmpty(protectionDescriptor)) throw new ArgumentException("The protection descriptor is empty.", nameof(protectionDescriptor));
            // Only checked for being non-empty: every descriptor protects to the one key file, so
            // data is tied to that file, not to the principal the descriptor names as in Windows.
            _descriptor = protectionDescriptor;
        }

        private static byte[] Key()
        {
            lock (KeyLock)
            {
                var path = Path.Combine(ApplicationData.RootPath, KeyFileName);
                if (File.Exists(path))
                {
                    var existing = File.ReadAllBytes(path);
                    if (existing.Length == 64) return existing;
                }
                var key = new byte[64];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                File.WriteAllBytes(path, key);
                return key;
            }
        }

        private static byte[] Tag(byte[] key, byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(Sub(key, 32, 32))) return hmac.ComputeHash(data, 0, count);
        }

        private static byte[] Sub(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            global::System.Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }

        public IAsyncOperation<IBuffer> ProtectAsync(IBuffer data)
        {
            if (_descriptor == null) throw new InvalidOperationException("A protection descriptor is needed to protect data.");
            var plain = WinBuffer.Of(data).CopyBytes();
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var key = Key();
                using (var aes = Aes.Create())
                {
                    aes.Key = Sub(key, 0, 32);
                    aes.GenerateIV();
                    byte[] cipher;
                    using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    var output = new byte[16 + cipher.Length + 32];
                    global::System.Buffer.BlockCopy(aes.IV, 0, output, 0, 16);
                    global::System.Buffer.BlockCopy(cipher, 0, output, 16, cipher.Length);
                    var tag = Tag(key, output, 16 + cipher.Length);
                    global::System.Buffer.BlockCopy(tag, 0, output, 16 + cipher.Length, 32);
                    return (IBuffer)WinBuffer.FromBytes(output);
                }
            }));
        }

        public IAsyncOperation<IBuffer> UnprotectAsync(IBuffer data)
        {
            var input = WinBuffer.Of(data).CopyBytes();
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                if (input.Length < 16 + 16 + 32) throw new CryptographicException("The data is not protected data.");
                var key = Key();
                var count = input.Length - 32;
                var tag = Tag(key, input, count);
                var diff = 0;
                for (int i = 0; i < 32; i++) diff |= tag[i] ^ input[count + i];
                if (diff != 0) throw new CryptographicException("The protected data is damaged or was protected with another key.");
                using (var aes = Aes.Create())
                {
                    aes.Key = Sub(key, 0, 32);
                    aes.IV = Sub(input, 0, 16);
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return (IBuffer)WinBuffer.FromBytes(decryptor.TransformFinalBlock(input, 16, count - 16));
                    }
                }
            }));
        }
    }
}
