/*
 * Supplies AesCipher with AES in counter mode without padding, so ciphertext is as long as the
 * plaintext and the inherited iv is the starting counter block.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class AesCtrNoPaddingCipher : AesCipher
    {
        private static readonly string AES_CTR_NoPadding = "AES/CTR/NoPadding";
        public AesCtrNoPaddingCipher(byte[] sessionKey) : base(sessionKey)
        {

        }

        protected override IBufferedCipher GetCipher()
        {
            return CipherUtilities.GetCipher(AES_CTR_NoPadding);
        }

    }
}
