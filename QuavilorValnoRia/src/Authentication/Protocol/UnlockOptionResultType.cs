/*
 * Unlock option results on a uint base, reusing the first three CDF authentication error values.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum UnlockOptionResultType : uint
    {
        OK = 0,
        CDF_AUTH_ERRORCODE_UNKNOWN = 0x80010001,
        CDF_AUTH_ERRORCODE_CANCELED = 0x80010002,
        CDF_AUTH_ERRORCODE_TIMEOUT = 0x80010003
    }
}
