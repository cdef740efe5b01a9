/*
 * Builds initialized Bouncy Castle ciphers for a session: a subclass chooses the transformation
 * through GetCipher, and each call to GetEncryptionCipher or GetDecryptionCipher gets its own
 * cipher from that method and initializes it with the inherited key and iv. The two methods differ
 * only in the direction flag passed to Init.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public abstract class AesCipher : SessionCipher
    {
        private static readonly string AES = "AES";

        protected abstract IBufferedCipher GetCipher();

        protected AesCipher(byte[] sessionKey) : base(sessionKey)
        {

        }

        protected override IBufferedCipher GetEncryptionCipher()
        {
            IBufferedCipher cipher = GetCipher();
            cipher.Init(true, GetParametersWithIV());
            return cipher;
        }

        protected override IBufferedCipher GetDecryptionCipher()
        {
            IBufferedCipher cipher = GetCipher();
            cipher.Init(false, GetParametersWithIV());
            return cipher;
        }

        private ParametersWithIV GetParametersWithIV()
        {
            // The key and iv come from SessionCipher; the key length must be a valid AES size when
            // Init runs.
            return new ParametersWithIV(ParameterUtilities.CreateKeyParameter(AES, key), iv);
        }

    }
}
