/*
 * Reads and writes the Wi-Fi Direct retry count kept in local settings, giving 0 when no value is
 * stored.
 */
namespace Quavilor.ValnoRia.Notification.Test
{
    public class ValnoRiaTestLocalSettings
    {
        public static int WiFiDirectRetryCount
        {
            get
            {
                if (Quavilor.Storage.LocalSettings.GetLocalSettings("WiFiDirectRetryCount") != null)
                {
                    // This cast throws if the stored value is not a boxed int.
                    return (int)Quavilor.Storage.LocalSettings.GetLocalSettings("WiFiDirectRetryCount");
                }
                return 0;
            }
            set
            {
                Quavilor.Storage.LocalSettings.SetLocalSettings("WiFiDirectRetryCount", value);
            }
        }
    }
}
