/*
 * Carries an authentication outcome, the companion device and an error code, both exposed as data
 * contract members for serialization.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    [DataContract]
    public class AuthenticationCompletedEventArgs
    {
        [DataMember]
        public CompanionDeviceInfo Device { get; set; }

        [DataMember]
        public CompanionDeviceErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Both values are stored as given, with no null check.
        /// </summary>
        public AuthenticationCompletedEventArgs(CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            Device = device;
            ErrorCode = errorCode;
        }
    }
}
