namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Event aruguments for PasskeyReceived event.
    /// </summary>
    public class PasskeyReceivedEventArgs
    {
        /// <summary>
        /// Gets the received PassKey.
        /// </summary>
        public string Passkey { get; private set; }

        /// <summary>
        /// Gets the companion device that sent the PassKey.
        /// </summary>
        public CompanionDeviceInfo Device { get; private set; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public CompanionDeviceErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Initializes an instance of PasskeyReceivedEventArgs.
        /// </summary>
        /// <param name="passkey">PassKey received.</param>
        /// <param name="device">Companion device that sent the PassKey.</param>
        /// <param name="errorCode">Error Code.</param>
        public PasskeyReceivedEventArgs(string passkey, CompanionDeviceInfo device, CompanionDeviceErrorCode errorCode)
        {
            // Setters are private, so every handler sees the values exactly as they were raised.
            Passkey = passkey;
            Device = device;
            ErrorCode = errorCode;
        }
    }
}
