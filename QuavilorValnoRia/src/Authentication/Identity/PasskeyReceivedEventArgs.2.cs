using System.Linq;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// The event arguments for the event when the passkey is received from remote device.
    /// </summary>
    /// <remarks>This event is fired when passkey is received from remote device.</remarks>
    public class PasskeyReceivedEventArgs
    {
        /// <summary>
        /// Indicates passkey received from remote device.
        /// </summary>
        public string Passkey { get; private set; }

        /// <summary>
        /// Indicates information of device to authenticate with.
        /// </summary>
        public CompanionDeviceInfo Device { get; private set; }

        /// <summary>
        /// Indicates validity result by companion device.
        /// </summary>
        public CompanionDeviceErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Create a PasskeyReceivedEventArgs instance
        /// </summary>
        /// <param name="passkey">Passkey received from remote device.</param>
        /// <param name="device">CompanionDeviceInfo instance for device information.</param>
        /// <param name="errorCode">ErrorCode for validation by device.</param>
        public PasskeyReceivedEventArgs(string passkey, CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            Passkey = passkey;
            Device = device;
            ErrorCode = errorCode;
        }
    }
}
