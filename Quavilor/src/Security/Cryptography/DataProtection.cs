using Quavilor.Foundation.Diagnostics;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// Exposes functionality for using the data protection API
    /// to encrypt and decrypt strings and byte arrays.
    /// </summary>
    public class DataProtection
    {
        //
        // The encoding used to convert between encrypted binary and encoded base64 strings
        //
        private const BinaryStringEncoding encoding = BinaryStringEncoding.Utf8;

        //
        // A descriptor which specifies the local user's scope.
        // This data will only be decryptable by the same user.
        //
        private const string localUserDescriptor = "LOCAL=user";

        /// <summary>
        /// Asynchronously encrypts a string using data protection API.
        /// The encrypted data is returned as a base64-encoded string.
        /// </summary>
        /// <param name="plainText">The string to encrypt.</param>
        /// <param name="descriptor">The descriptor of the location to use for encrypting.</param>
        public static async Task<string> ProtectStringAsync(string plainText, string descriptor = localUserDescriptor)
        {
            try
            {
                // The descriptor is needed only for protecting. The default "LOCAL=user" scopes
                // the data to the current user.
                DataProtectionProvider Provider = new DataProtectionProvider(descriptor);

                //
                // Turn the provided plainText string into a buffer which the operation can process
                //
                IBuffer UnprotectedBuffer = CryptographicBuffer.ConvertStringToBinary(plainText, encoding);

                //
                // Perform the encrypt operation on the buffer
                //
                IBuffer ProtectedBuffer = await Provider.ProtectAsync(UnprotectedBuffer);

                //
                // Encode the encrypted buffer as base64 and return.
                //
                return CryptographicBuffer.EncodeToBase64String(ProtectedBuffer);
            }
            catch (Exception ex)
            {
                // All failures are logged and swallowed, and the caller receives String.Empty
                // instead of an exception.
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            return String.Empty;
        }

        /// <summary>
        /// Asynchronously decrypts a base64-encoded string using data protection API.
        /// </summary>
        /// <param name="protectedText">The base64-encrypted string to decrypt.</param>
        public static async Task<string> UnprotectStringAsync(string protectedText)
        {
            try
            {
                // The parameterless constructor is used for unprotecting because the scope is
                // taken from the protected data itself. That is why this method has no descriptor
                // parameter.
                DataProtectionProvider Provider = new DataProtectionProvider();

                //
                // Convert the base64-encoded string into a buffer the operation can process
                //
                IBuffer ProtectedBuffer = CryptographicBuffer.DecodeFromBase64String(protectedText);

                //
                // Perform the decrypt operation on the buffer
                IBuffer UnprotectedBuffer = await Provider.UnprotectAsync(ProtectedBuffer);

                //
                // Convert the decrypted buffer to a string, and return.
                //
                return CryptographicBuffer.ConvertBinaryToString(encoding, UnprotectedBuffer);
            }
            catch (Exception ex)
            {
                // An empty result here can mean either failure or a protected empty string, and
                // callers cannot tell the two apart.
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            return String.Empty;
        }
        /// <summary>
        /// Asynchronously encrypts a buffer using data protection API.
        /// </summary>
        /// <param name="bytes">The buffer of data to encrypt.</param>
        /// <param name="descriptor">The descriptor of the location to use for encrypting.</param>
        public static async Task<byte[]> ProtectBytesAsync(byte[] bytes, string descriptor = localUserDescriptor)
        {
            try
            {
                DataProtectionProvider Provider = new DataProtectionProvider(descriptor);
                // A null array throws in AsBuffer, and the method then ends in the null return
                // below.
                IBuffer Buffer = await Provider.ProtectAsync(bytes.AsBuffer());

                return Buffer.ToArray();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            // The byte methods return null on failure, unlike the string methods, so callers must
            // check for null.
            return null;
        }

        /// <summary>
        /// Asynchronously decrypts a buffer using data protection API.
        /// </summary>
        /// <param name="bytes">The buffer of data to decrypt.</param>
        public static async Task<byte[]> UnprotectBytesAsync(byte[] bytes)
        {
            try
            {
                DataProtectionProvider Provider;
                Provider = new DataProtectionProvider();
                IBuffer Buffer = await Provider.UnprotectAsync(bytes.AsBuffer());

                return Buffer.ToArray();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }

            return null;
        }
    }
}
