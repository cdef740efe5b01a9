namespace Quavilor.ValnoRia.Version
{
    /// <summary>
    /// The PC speaks version 13. Devices from 9 through 13 pass IsAvailableVersion; above 13 the PC
    /// side needs the update.
    /// </summary>
    public sealed class AuthenticationVersion : FlowVersion
    {
        /* Authentication Version History Management
           PC version : Increase by 1 for major version or SDK update
           minimumAuthenticationProtocolVersion : Increase by 1 for introduction of new face of protocol
           checkProtocolVersion : Increase by 1 for major version or new features
         */
        public const int Authentication2023JanVersion_EncryptionChange = 13;
        const int MinimumAuthenticationProtocolVersion = 9;
        /// <summary>
        /// Stays at the minimum until SetTargetDeviceVersion is called, so a device that never
        /// reports passes the check.
        /// </summary>
        int targetDeviceVersion = 9;

        public static AuthenticationVersion Create()
        {
            return new AuthenticationVersion();
        }

        protected override int PCVersion { get { return Authentication2023JanVersion_EncryptionChange; } }
        protected override int TargetDeviceVersion { get { return targetDeviceVersion; } set { targetDeviceVersion = value; } }
        protected override int MinimumTargetDeviceVersion { get { return MinimumAuthenticationProtocolVersion; } }
    }
}
