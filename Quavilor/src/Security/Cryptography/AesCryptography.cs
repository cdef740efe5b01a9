/*
 * Encrypts and decrypts UTF-8 text with a 32-byte key kept Base64-encoded in local settings, and
 * hands the cipher itself to RijndaelCryptography. Encrypt puts a fresh 16-byte IV in front of the
 * result and Base64-encodes both; Decrypt splits that IV off again. Both sides therefore have to
 * read the same stored key.
 */
using Quavilor.Storage;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// AES-256 for text handed between the app's own processes. The key is made once and kept in the
    /// local settings; each message has its own IV, sent before the cipher text, all in Base64.
    /// </summary>
    public static class AesCryptography
    {
        private const string KeySettingName = "AesCryptographyKey";
        private const int KeySize = 32;
        private const int IvSize = 16;
        private static readonly object _keyLock = new object();

        /// <summary>
        /// The lock gives all threads in this process one key: the first caller generates and
        /// stores it, and later callers read the stored value.
        /// </summary>
        private static byte[] GetKey()
        {
            lock (_keyLock)
            {
                var stored = LocalSettings.GetLocalSettings(KeySettingName) as string;
                // A missing or empty setting means there is no key yet, so a new one is made.
                if (!string.IsNullOrEmpty(stored))
                {
                    return Convert.FromBase64String(stored);
                }

                byte[] key = new byte[KeySize];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }
                LocalSettings.SetLocalSettings(KeySettingName, Convert.ToBase64String(key));
                return key;
            }
        }

        public static string Encrypt(string plainText)
        {
            byte[] iv = new byte[IvSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }
            byte[] cipher = RijndaelCryptography.Encrypt(Encoding.UTF8.GetBytes(plainText), GetKey(), iv);
            // The output is the IV followed by the cipher text; a 16-byte IV and 32 bytes of
            // cipher text give 48 bytes, which is 64 Base64 characters.
            return Convert.ToBase64String(iv.Concat(cipher).ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            // The first 16 bytes are the IV and the rest is cipher text, the layout Encrypt
            // writes.
            byte[] iv = data.Take(IvSize).ToArray();
            byte[] plain = RijndaelCryptography.Decrypt(data.Skip(IvSize).ToArray(), GetKey(), iv);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
