/*
 * Builds a Windows toast notification from an XML string, applies the optional expiration, group,
 * tag and silent flag, and shows it through the app's default toast notifier. Each step is written
 * to the log between separator lines. Parse or show errors are caught and logged, never rethrown.
 * Failures reported later by the platform reach Toast_Failed, which logs their error code.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Quavilor.ValnoRia.Notification.Toast
{
    public sealed class ShowToastNotification
    {
        public static void ShowToast(string xml, string group, string tag, DateTimeOffset? expirationTime = null, bool isGhostToast = false)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                var toast = new ToastNotification(doc);
                // Subscribed before Show, so a delivery failure reported after ShowToast has
                // returned is still logged.
                toast.Failed += Toast_Failed;

                LogManager.Instance.WriteMessage($"---------------------------------");

                LogManager.Instance.Write("");
                LogManager.Instance.Write(xml);

                // With no expiration given, the toast keeps the platform's default lifetime.
                if (expirationTime != null)
                {
                    LogManager.Instance.WriteMessage($" ExpirationTime: {expirationTime}");
                    toast.ExpirationTime = expirationTime;
                }

                // Null or empty group and tag are left unset; a toast shown with the same group
                // and tag as an earlier one replaces it.
                if (!String.IsNullOrEmpty(group))
                {
                    LogManager.Instance.WriteMessage($" Group: {group}");
                    toast.Group = group;
                }

                if (!String.IsNullOrEmpty(tag))
                {
                    LogManager.Instance.WriteMessage($" Tag: {tag}");
                    toast.Tag = tag;
                }

                // SuppressPopup puts the toast straight into the action center without a banner on
                // screen.
                if (isGhostToast)
                {
                    toast.SuppressPopup = true;
                }

                ToastNotificationManager.CreateToastNotifier().Show(toast);

                LogManager.Instance.WriteMessage($" TimeStamp: {DateTime.Now.Ticks}");

                LogManager.Instance.WriteMessage($"---------------------------------");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
                LogManager.Instance.Write($"{ex.StackTrace}");
            }
        }

        private static void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            LogManager.Instance.Write($"Error - {args.ErrorCode}");
        }

    }
}
