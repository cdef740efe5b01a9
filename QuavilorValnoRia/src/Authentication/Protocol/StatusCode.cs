/*
 * Status codes: 0 and 1 give the PIN confirmation outcome, and 7200 to 7209 cover success and
 * failure states, with Success at 7200.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum StatusCode
    {
        PinConfirmed = 0,
        PinCanceled = 1,
        Success = 7200,
        Unknown = 7201,
        AccessDenied = 7202,
        UserNotEnrolled = 7203,
        SimpleModeEnabled = 7204,
        UserCanceled = 7205,
        CmdNotSupported = 7206,
        DeviceNotSecured = 7207,
        FingerNotRegistered = 7208,
        MaximumDeviceRegistered = 7209
    }
}
