/*
 * PIN confirmation results on a uint base; errors start at 0x80000001, next to the 0x8001 block
 * used by authentication results.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum ConfirmPinResultType : uint
    {
        OK = 0,
        CDF_CONFIRM_PIN_ERRORCODE_UNKNOWN = 0x80000001,
        CDF_CONFIRM_PIN_ERRORCODE_USERCANCELED = 0x80000002,
        CDF_CONFIRM_PIN_ERRORCODE_TIMEOUT = 0x80000003,
        CDF_CONFIRM_PIN_ERRORCODE_CHALLENGE_FAILED = 0x80000004,
    }
}
