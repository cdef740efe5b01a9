/*
 * Carries the outcome of an authentication attempt: the companion device involved and an error
 * code, both marked as data members so the pair can be serialized together.
 */
namespace Quavilor.ValnoRia.Authentication.Identity
{
    [System.Runtime.Serialization.DataContract]
    public class AuthenticationCompletedEventArgs
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public CompanionDeviceInfo Device { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public CompanionDeviceErrorCode ErrorCode { get; set; }

        public AuthenticationCompletedEventArgs(CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            this.Device = device;
            this.ErrorCode = errorCode;
        }

    }
}
