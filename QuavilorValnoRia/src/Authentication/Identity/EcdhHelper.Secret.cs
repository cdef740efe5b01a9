/*
 * Returns the computed ECDH secret as bytes. For any device type other than PC, a 33-byte secret
 * is cut down to 32 bytes. The device type is held in a static field that defaults to PC, so
 * SetDeviceType on one instance changes what GetSecret returns on every instance.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Quavilor.Foundation.Diagnostics;
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using System.Linq;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// ECDH Helper
    /// </summary>
    internal partial class EcdhHelper
    {
        #region Local Variable
        /// <summary>
        /// DeviceType for P/W distinction
        /// </summary>
        static private int _deviceType = (int)DeviceType.PC;
        #endregion

        /// <summary>
        /// Set the DeviceType for P/W distinction
        /// </summary>
        public void SetDeviceType(int deviceType)
        {
            // The field is static, so this setting applies to all instances.
            _deviceType = deviceType;
        }

        /// <summary>
        /// Return the secret to test ECDH.
        /// </summary>
        /// <returns>Secret values</returns>
        public byte[] GetSecret()
        {
            byte[] secret = _ecdhCalculatedSecret.ToByteArray();

            if (_deviceType == (int)(DeviceType.PC))
            {
                // For PC the byte array is returned exactly as converted, with no trimming.
                return secret;
            }

            byte[] trimmedSecret = new byte[32];

            // Only a 33-byte array is trimmed, by dropping its first byte: bytes 1 through 32
            // become the result. An array of 32 bytes, or any other length, is returned unchanged.
            if (secret.Length == 33)
            {
                Array.Copy(secret, 1, trimmedSecret, 0, trimmedSecret.Length);

                return trimmedSecret;
            }

            return secret;
        }
    }
}
