using System;
using System.IO;
using System.Security.Cryptography;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// Provides functionality to perform the Rijndael encryption algorithm.
    /// </summary>
    public class RijndaelCryptography
    {
        /// <summary>
        /// Encrypts a plain data using Rijndael encryption algorithm.
        /// </summary>
        /// <param name="plainData">The plain data to be encrypted.</param>
        /// <param name="key">The key of the symmetric algorithm.</param>
        /// <param name="iv">The initialization vector of the symmetric algorithm.</param>
        /// <returns>A encrypted data.</returns>
        public static byte[] Encrypt(byte[] plainData, byte[] key, byte[] iv)
        {
            byte[] encryptData = null;
            // The defaults are CBC mode, PKCS7 padding and a 16-byte block, so iv must be 16 bytes
            // and key 16, 24 or 32 bytes.
            using (var rijndael = Rijndael.Create())
            {
                using (var encryptor = rijndael.CreateEncryptor(key, iv))
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(plainData, 0, plainData.Length);
                            // Writes the padded last block. Without this, ms lacks the tail when
                            // ToArray runs. Output rounds up to the next multiple of 16: 20 bytes
                            // give 32, 16 give 32, and empty input gives 16.
                            cs.FlushFinalBlock();
                            encryptData = ms.ToArray();
                        }
                    }
                }
            }
            return encryptData;
        }

        /// <summary>
        /// Decrypts a cipher data using Rijndael encryption algorithm.
        /// </summary>
        /// <param name="cipherData">The cipher data to be decrypted.</param>
        /// <param name="key">The key of the symmetric algorithm.</param>
        /// <param name="iv">The initialization vector of the symmetric algorithm.</param>
        /// <returns>A decrypted data.</returns>
        public static byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv)
        {
            byte[] decryptData = null;
            using (var rijndael = Rijndael.Create())
            {
                using (var encryptor = rijndael.CreateDecryptor(key, iv))
                {
                    using (var ms = new MemoryStream(cipherData))
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Read))
                        {
                            using (var memStream = new MemoryStream())
                            {
                                // Padding is checked and removed while reading. A wrong key or
                                // corrupt data usually throws CryptographicException, while a
                                // wrong IV only garbles the first 16 bytes.
                                cs.CopyTo(memStream);
                                decryptData = memStream.ToArray();
                            }
                        }
                    }
                }
            }
            return decryptData;
        }
    }
}
