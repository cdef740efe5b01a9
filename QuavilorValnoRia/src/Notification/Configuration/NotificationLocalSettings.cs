/*
 * Holds notification preferences: two flags persisted in LocalSettings that read as false until
 * set, and a do-not-disturb flag kept only in a static field, so it starts false in each process
 * and is never persisted.
 */
using Quavilor.Storage;

namespace Quavilor.ValnoRia.Notification.Configuration
{
    public class NotificationLocalSettings
    {
        private static bool _doNotDisturbMode;

        public static bool IsBlockClipboardToast
        {
            get
            {
                // The null check short-circuits before the cast, so an unset key yields false
                // rather than throwing.
                return LocalSettings.GetLocalSettings("IsBlockClipboardToast") != null &&
                       (bool) LocalSettings.GetLocalSettings("IsBlockClipboardToast");
            }
            set => LocalSettings.SetLocalSettings("IsBlockClipboardToast", value);
        }

        public static bool IsMobileHotspotWarningMessageChecked
        {
            get
            {
                return LocalSettings.GetLocalSettings("IsMobileHotspotWarningMessageChecked") != null &&
                       (bool) LocalSettings.GetLocalSettings("IsMobileHotspotWarningMessageChecked");
            }
            set => LocalSettings.SetLocalSettings("IsMobileHotspotWarningMessageChecked", value);
        }

        public static bool DoNotDisturbMode
        {
            get { return _doNotDisturbMode; }
            set { _doNotDisturbMode = value; }
        }
    }
}
