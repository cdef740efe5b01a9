/*
 * Supported biometric types, numbered from 1, so 0 names no member.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum SupportedBioAuthType
    {
        BIO_AUTH_TYPE_NONE = 1,
        BIO_AUTH_TYPE_MULTI = 2,
        BIO_AUTH_TYPE_FINGER = 3,
        BIO_AUTH_TYPE_IRIS = 4,
    }
}
