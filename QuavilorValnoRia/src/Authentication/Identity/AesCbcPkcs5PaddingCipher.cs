/*
 * Supplies AesCipher with a Bouncy Castle AES cipher in CBC mode with PKCS5 padding, so the base
 * class's key and IV setup yields block-padded encryption and decryption.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class AesCbcPkcs5PaddingCipher : AesCipher
    {
        private static readonly string AES_CBC_PKCS5Padding = "AES/CBC/PKCS5Padding";

        public AesCbcPkcs5PaddingCipher(byte[] sessionKey) : base(sessionKey)
        {

        }

        protected override IBufferedCipher GetCipher()
        {
            return CipherUtilities.GetCipher(AES_CBC_PKCS5Padding);
        }
    }
}
