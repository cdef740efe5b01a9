/*
 * Checks whether the connected phone's notification protocol version is compatible with this PC's.
 * The phone's version is recorded, then compared against the PC version and the minimum the PC
 * accepts. When one side is behind, an app URI is launched to prompt for an update of that side,
 * and the method returns false.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Windows.Storage;
using System;

namespace Quavilor.ValnoRia
{
    public sealed class ValnoRiaVersion
    {
        public const int NotificationProtocolVersion = 11;
        /// <summary>
        /// Holds the minimum until IsAvailableProtocolVersion records a real phone version.
        /// </summary>
        public static int ConnectedPhoneNotificationProtocolVersion { get; private set; } = MinimumPhoneNotificationProtocolVersion;
        public const int MinimumPhoneNotificationProtocolVersion = 9;

        public const int AuthenticationProtocolVersion = 11;
        public static int ConnectedPhoneAuthenticationProtocolVersion { get; private set; }
        public const int MinimumAuthenticationProtocolVersion = 9;

        public const int MirroringProtocolVersion = 2;
        public const int MinimumMirroringProtocolVersion = 0;

        public static async Task<bool> IsAvailableProtocolVersion(int phoneVersion)
        {
            int myVersion = NotificationProtocolVersion;

            // Recorded before the check, so a rejected version is still kept.
            ConnectedPhoneNotificationProtocolVersion = phoneVersion;

            LogManager.Instance.Write($"Protocol version info: phone({phoneVersion}), pc({myVersion}), minimum phone({MinimumPhoneNotificationProtocolVersion})");

            // Because the minimum (9) is below the PC version (11), this rejects only phones below
            // 9. A phone at 8 is rejected, one at 10 is accepted, and one at 12 falls to the next
            // check.
            if (phoneVersion < myVersion && phoneVersion < MinimumPhoneNotificationProtocolVersion)
            {
                LogManager.Instance.Write($"Phone protocol version is lower than PC protocol version");
                await ShowUpdatePopup("PhoneValnoRia", phoneVersion);
                return false;
            }
            if (phoneVersion > myVersion)
            {
                LogManager.Instance.Write("PC protocol version is lower than Phone protocol version");
                await ShowUpdatePopup("PCValnoRia", phoneVersion);
                return false;
            }

            return true;
        }

        private static async Task ShowUpdatePopup(string target, int phoneVersion)
        {
            // The target and the phone version are sent as query values. The launch result is not
            // checked.
            await Windows.System.Launcher.LaunchUriAsync(new Uri($"sec-uap-valnoria:NeedToUpdate?Target={target}&PhoneVersion={phoneVersion}"));
        }
    }
}
