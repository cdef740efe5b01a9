using Quavilor.Foundation.Diagnostics;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Quavilor.ValnoRia.Notification.Toast
{
    public sealed class ShowToastNotification
    {
        /// <summary>
        /// Every failure here, malformed XML included, is logged and swallowed. The caller is never
        /// told that the toast was not shown.
        /// </summary>
        public static void ShowToast(string xml, string group, string tag, DateTimeOffset? expirationTime = null, bool isGhostToast = false)
        {
            try
            {
                var toastXmlContent = new XmlDocument();
                toastXmlContent.LoadXml(xml);

                var toastNotification = new ToastNotification(toastXmlContent);
                // Failed reports delivery errors raised after Show returns, which the catch block
                // cannot see.
                toastNotification.Failed += Toast_Failed;

                LogManager.Instance.WriteMessage("---------------------------------");
                LogManager.Instance.Write("");

                if (expirationTime != null)
                {
                    LogManager.Instance.WriteMessage(" ExpirationTime: " + expirationTime.ToString());
                    toastNotification.ExpirationTime = expirationTime;
                }

                // An empty group or tag is left unset. Group and tag together identify a toast so
                // it can later be replaced or removed.
                if (!string.IsNullOrEmpty(group))
                {
                    LogManager.Instance.WriteMessage(" Group: " + group);
                    toastNotification.Group = group;
                }

                if (!string.IsNullOrEmpty(tag))
                {
                    LogManager.Instance.WriteMessage(" Tag: " + tag);
                    toastNotification.Tag = tag;
                }

                if (isGhostToast)
                {
                    // The toast goes to the action center without a pop-up.
                    toastNotification.SuppressPopup = true;
                }

                ToastNotificationManager.CreateToastNotifier().Show(toastNotification);

                // Logged after Show, so it marks when the toast was handed to the notifier, in
                // ticks.
                LogManager.Instance.WriteMessage(" TimeStamp: " + DateTime.Now.Ticks.ToString());
                LogManager.Instance.WriteMessage("---------------------------------");
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }
        }

        private static void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            LogManager.Instance.Write($"Error - {args.ErrorCode}");
        }
    }
}
