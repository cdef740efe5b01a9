namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// The event arguments for the event when the passkey is confirmed.
    /// </summary>
    public class PasskeyConfirmedEventArgs
    {
        /// <summary>
        /// Indicates information of device to authenticate with.
        /// </summary>
        public CompanionDeviceInfo Device { get; private set; }

        /// <summary>
        /// Indicates result of validity check by companion device.
        /// </summary>
        public CompanionDeviceErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Create a PasskeyConfirmedEventArgs instance
        /// </summary>
        /// <param name="device">CompanionDeviceInfo instance for device information.</param>
        /// <param name="errorCode">ErrorCode for validation by device.</param>
        public PasskeyConfirmedEventArgs(CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            Device = device;
            ErrorCode = errorCode;
        }
    }
}
