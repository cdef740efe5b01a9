/*
 * Encrypts and decrypts whole byte arrays in memory with the Rijndael implementation, using a key
 * and IV supplied by the caller; Decrypt reverses Encrypt only when both receive the same key and
 * IV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Quavilor.Security.Cryptography
{
    public class RijndaelCryptography
    {
        /// <summary>
        /// Encrypt with Rijndael<br/>
        /// :: AES Algorithm
        /// </summary>
        /// <remarks>
        /// https://docs.microsoft.com/en-us/dotnet/standard/security/encrypting-data
        /// </remarks>
        /// <param name="plainData">Data to encrypt</param>
        /// <param name="key">256bit = 32byte</param>
        /// <param name="iv">128bit = 16byte</param>
        public static byte[] Encrypt(byte[] plainData, byte[] key, byte[] iv)
        {
            byte[] encryptedData = null;

            // Rijndael.Create defaults to CBC mode with PKCS7 padding and a 128-bit block, so a
            // 20-byte input yields 32 bytes of ciphertext, and an exact 16-byte input also yields
            // 32.
            using (Rijndael rijndaelAlg = Rijndael.Create())
            {
                // CreateEncryptor throws a CryptographicException when the key or IV length is not
                // one the algorithm accepts.
                using (ICryptoTransform encryptor = rijndaelAlg.CreateEncryptor(key, iv))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(plainData, 0, plainData.Length);
                            // FlushFinalBlock pads and writes the last block; reading ms before it
                            // would leave that block out.
                            cs.FlushFinalBlock();
                            encryptedData = ms.ToArray();
                        }
                    }
                }
            }

            return encryptedData;
        }

        /// <summary>
        /// Decrypt with Rijndael<br/>
        /// :: AES Algorithm
        /// </summary>
        /// <remarks>
        /// https://docs.microsoft.com/en-us/dotnet/standard/security/encrypting-data
        /// </remarks>
        /// <param name="cipherData">Data which is previously encrypted</param>
        /// <param name="key">256bit = 32byte</param>
        /// <param name="iv">128bit = 16byte</param>
        public static byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv)
        {
            byte[] plainData = null;

            using (Rijndael rijndaelAlg = Rijndael.Create())
            {
                using (ICryptoTransform decryptor = rijndaelAlg.CreateDecryptor(key, iv))
                {
                    using (MemoryStream ms = new MemoryStream(cipherData))
                    {
                        // Read mode decrypts as bytes are pulled, and reaching the end strips the
                        // padding; a wrong key or damaged data usually fails at that point with a
                        // CryptographicException.
                        using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (MemoryStream msPlain = new MemoryStream())
                            {
                                cs.CopyTo(msPlain);
                                plainData = msPlain.ToArray();
                            }
                        }
                    }
                }
            }

            return plainData;
        }
    }
}
