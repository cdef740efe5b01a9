using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Version
{
    /// <summary>
    /// Holds one authentication tracker and one notification tracker. Device versions set here last
    /// as long as this instance does.
    /// </summary>
    public class VersionChecker
    {
        private AuthenticationVersion authenticationVersion;
        private NotificationVersion notificationVersion;

        private static VersionChecker _instance;
        public static VersionChecker Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VersionChecker();
                }

                return _instance;
            }
        }

        /// <summary>
        /// The constructor is public, so an instance made outside Instance keeps its own separate
        /// device versions.
        /// </summary>
        public VersionChecker()
        {
            authenticationVersion = AuthenticationVersion.Create();
            notificationVersion = NotificationVersion.Create();
        }

        public int GetPCAuthenticationVersion()
        {
            return authenticationVersion.GetPCVersion();
        }

        public int GetPCNotificationVersion()
        {
            return notificationVersion.GetPCVersion();
        }

        public int GetTargetDeviceAuthenticationVersion()
        {
            return authenticationVersion.GetTargetDeviceVersion();
        }

        public int GetTargetDeviceNotificationVersion()
        {
            return notificationVersion.GetTargetDeviceVersion();
        }

        public void SetTargetDeviceAuthenticationVersion(int version)
        {
            authenticationVersion.SetTargetDeviceVersion(version);
        }

        public void SetTargetDeviceNotificationVersion(int version)
        {
            notificationVersion.SetTargetDeviceVersion(version);
        }

        /// <summary>
        /// Returns false both when the device is too old and when the PC is too old. The matching
        /// update prompt is launched before returning.
        /// </summary>
        public async Task<bool> IsAvailableNotificationVersion()
        {
            if (!notificationVersion.IsAvailableVersion())
            {
                await notificationVersion.TriggerUpdateEvent();
                return false;
            }

            return true;
        }

        public bool IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(int version)
        {
            return authenticationVersion.IsTargetDeviceVersionEqualOrHigherThanThisVersion(version);
        }

        public bool IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(int version)
        {
            return notificationVersion.IsTargetDeviceVersionEqualOrHigherThanThisVersion(version);
        }

    }
}
