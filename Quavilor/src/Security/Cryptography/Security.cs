namespace Quavilor.Security.Cryptography
{
    internal enum AsymmetricPaddingMode
    {
        /// <summary>
        /// None is 1, not 0, so a zero or unset value matches no member.
        /// </summary>
        None = 1,
        /// <summary>Use a PKCS #1 type 1 (signing) or type 2 (encryption) padding scheme.</summary>
        Pkcs1 = 2,
        /// <summary>Use the OAEP padding scheme (encryption only).</summary>
        Oaep = 4,
        /// <summary>Use the PSS padding scheme (signing only).</summary>
        Pss = 8,
    }

    public enum TPM_VERSION
    {
        TPM_NONE = 0,
        TPM_12 = 1,
        TPM_20 = 2,
        /// <summary>
        /// TPM_MAX is one past TPM_20.
        /// </summary>
        TPM_MAX = 3
    }
}
