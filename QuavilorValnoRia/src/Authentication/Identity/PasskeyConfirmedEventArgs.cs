namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Event aruguments for the event PasskeyConfirmed.
    /// </summary>
    public class PasskeyConfirmedEventArgs
    {
        /// <summary>
        /// Gets the first companion device that passkey agreed.
        /// </summary>
        public CompanionDeviceInfo Device { get; private set; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public CompanionDeviceErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Initializes instance of PasskeyConfirmedEventArgs.
        /// </summary>
        /// <param name="device">Companion device information.</param>
        /// <param name="errorCode">Error Code</param>
        public PasskeyConfirmedEventArgs(CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            // Values are fixed here and setters are private, so handlers cannot change them for
            // one another.
            Device = device;
            ErrorCode = errorCode;
        }
    }
}
