namespace Quavilor.ValnoRia.Version
{
    /// <summary>
    /// The PC speaks version 12 and accepts device versions 9 through 12. Callers gate features on
    /// the device version using the named constants.
    /// </summary>
    public sealed class NotificationVersion : FlowVersion
    {
        /* Notification Version History Management
           PC version : Increase by 1 for major version or SDK update
           minimumNotificationProtocolVersion : Increase by 1 for introduction of new face of protocol
           NotificationProtocolVersion : Increase by 1 for major version or new features
         */
        public const int Notification2019AugVersion_TextURLShareAck = 10;
        public const int Notification2021JulVersion_NotificationAlarm = 12;
        const int MinimumTargetDeviceNotificationProtocolVersion = 9;
        /// <summary>
        /// Stays at the minimum until the device reports its version.
        /// </summary>
        int targetDeviceVersion = 9;

        public static NotificationVersion Create()
        {
            return new NotificationVersion();
        }

        protected override int PCVersion { get { return Notification2021JulVersion_NotificationAlarm; } }
        protected override int TargetDeviceVersion { get { return targetDeviceVersion; } set { targetDeviceVersion = value; } }
        protected override int MinimumTargetDeviceVersion { get { return MinimumTargetDeviceNotificationProtocolVersion; } }
    }
}
