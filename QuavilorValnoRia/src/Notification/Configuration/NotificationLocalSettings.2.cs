/*
 * Exposes notification preferences as static bool properties. IsBlockClipboardToast and
 * IsMobileHotspotWarningMessageChecked are persisted through LocalSettings and read as false until
 * first written. DoNotDisturbMode lives only in a static field, so it starts false in every
 * process and is lost on exit; AlarmCommand reads it to make alarms ghost toasts.
 */
using Quavilor.Foundation;
using Quavilor.Storage;

namespace Quavilor.ValnoRia.Notification.Configuration
{
    /// <summary>
    /// Local Setting
    /// </summary>
    public class NotificationLocalSettings
    {
        /// <summary>
        /// IsBlockClipboardToast
        /// </summary>
        public static bool IsBlockClipboardToast
        {
            get
            {
                // The stored object is cast to bool, so a value of another type under this key
                // would throw rather than read as false.
                if (LocalSettings.GetLocalSettings("IsBlockClipboardToast") != null)
                    return (bool)LocalSettings.GetLocalSettings("IsBlockClipboardToast");
                else
                    return false;
            }
            set
            {
                LocalSettings.SetLocalSettings("IsBlockClipboardToast", value);
            }
        }

        /// <summary>
        /// IsMobileHotspotWarningMessageChecked
        /// </summary>
        public static bool IsMobileHotspotWarningMessageChecked
        {
            get
            {
                if (LocalSettings.GetLocalSettings("IsMobileHotspotWarningMessageChecked") != null)
                    return (bool)LocalSettings.GetLocalSettings("IsMobileHotspotWarningMessageChecked");
                else
                    return false;
            }
            set
            {
                LocalSettings.SetLocalSettings("IsMobileHotspotWarningMessageChecked", value);
            }
        }

        /// <summary>
        /// Not persisted, so do-not-disturb must be set again after each restart.
        /// </summary>
        static bool _doNotDisturbMode = false;
        public static bool DoNotDisturbMode
        {
            get { return _doNotDisturbMode; }
            set { _doNotDisturbMode = value; }
        }
    }
}
