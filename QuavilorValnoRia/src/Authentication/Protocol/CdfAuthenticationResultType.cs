/*
 * Results of CDF authentication on a uint base, so error values with the high bit set, from
 * 0x80010001 up, fit without turning negative; OK is 0.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum CdfAuthenticationResultType : uint
    {
        OK = 0,
        CDF_AUTH_ERRORCODE_UNKNOWN = 0x80010001,
        CDF_AUTH_ERRORCODE_CANCELED = 0x80010002,
        CDF_AUTH_ERRORCODE_TIMEOUT = 0x80010003,
        CDF_AUTH_ERRORCODE_HMAC_INVALID = 0x80010004,
        CDF_AUTH_ERRORCODE_CREDENTIAL_FAILED = 0x80010005,
        CDF_AUTH_ERRORCODE_DEVICE_DELETED = 0x80010006,
        CDF_AUTH_ERRORCODE_DEVICE_NOT_SECURED = 0x80010007,
        CDF_AUTH_ERRORCODE_SENSOR_FAILED = 0x80010008,
    }
}
