/*
 * Routes incoming phone notifications and shared URLs, text and Wi‑Fi Direct files into local
 * notification storage and transfer messages, and holds process-wide static state for notification
 * sessions and the phone's Wi‑Fi Direct MAC address. RunNotificationService chooses the handling
 * by category: history categories are checked for duplicates and stored, Removed marks a matching
 * stored thread, and Alarm or IncomingCall are passed on without being stored. The URL and text
 * services store a deferred record stamped with the current UTC ticks, then build their message
 * from that record's Group and Tag. Session lists are replaced through
 * SetNotificationSessionInfos, which then raises the update event, and the MAC address property
 * hands out each value only once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Notifications;
using Windows.Foundation.Collections;
using Windows.Foundation;
using Windows.System;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Messages;
using Quavilor.ValnoRia.Notification.Toast;
using Quavilor.ValnoRia.Notification.Data;
using System.Collections.Generic;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.Toast;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public class AppServiceManager
    {
        /// <summary>
        /// Backing list, created on first read; the setter swaps a null value for an empty list, so
        /// the property never returns null.
        /// </summary>
        private static List<NotificationSessionInfo> _notificationSessionInfos = null;
        private static long _transferProgressInfo = 0;
        /// <summary>
        /// An empty string means no address is pending; the getter clears this after handing out a
        /// value.
        /// </summary>
        private static string _phoneWifiDirectMacAddress = "";

        /// <summary>
        /// Raised with a null sender because every member here is static.
        /// </summary>
        public static event EventHandler<List<NotificationSessionInfo>> NotificationSessionInfosUpdated;

        /// <summary>
        /// Reads Count, so it expects a non-null list; SetNotificationSessionInfos passes the
        /// backing field after the setter has already replaced a null with an empty list.
        /// </summary>
        public static void OnNotificationSessionInfosUpdated(List<NotificationSessionInfo> notificationSessionInfos)
        {
            LogManager.Instance.Write(String.Format("OnNotificationSessionInfosUpdated info count : {0}", notificationSessionInfos.Count));
            NotificationSessionInfosUpdated?.Invoke(null, notificationSessionInfos);
        }

        /// <summary>
        /// If notificationInfo is null, or its category is not listed below, msg stays null and
        /// nothing runs.
        /// </summary>
        public static async Task RunNotificationService(NotificationData notificationInfo)
        {
            NotiTransferMsg msg = null;
            ValueSet valueSet = new ValueSet();
            if (notificationInfo != null)
            {
                LogManager.Instance.Write(String.Format("Category : {0}", notificationInfo.NotiCategory.ToString()));
                switch (notificationInfo.NotiCategory)
                {
                    case NotificationCategory.General:
                    case NotificationCategory.Notification:
                    case NotificationCategory.Message:
                    case NotificationCategory.MissedCall:
                        {
                            //We need to keep notification data in db always, but show in UI based on setting (valid for only NOTIFICATION category)
                            if (await NotificationDataManager.Instance.NotificationExist(notificationInfo))
                                return;

                            // Reached only for notifications not already stored, so a repeat is
                            // neither stored nor sent again; IsMine is cleared before the message
                            // and the stored record are built from the same object.
                            notificationInfo.IsMine = false;
                            msg = new NotiTransferMsg(notificationInfo);
                            NotificationDataManager.Instance.AddData(notificationInfo);

                            break;
                        }

                    case NotificationCategory.Removed:
                        {
                            // The message is built whether or not a stored match is found, so the
                            // removal is still passed on.
                            msg = new NotiTransferMsg(notificationInfo);

                            //If there is notification already for threads in notification list
                            //Based on group and tag, mark the messages as deleted/removed
                            var notiData = (await NotificationDataManager.Instance.GetNotificationDataList(false)).Where(n=> { return n.Ticks == notificationInfo.Ticks; }).FirstOrDefault();
                            // Only the first stored entry with equal Ticks is used, and its Group
                            // and Tag select the whole thread to mark as removed.
                            if (notiData != null)
                            {
                                LogManager.Instance.Write("Notification type : REMOVED - Group(" + notiData.Group + ") Tag(" + notiData.Tag + ")");
                                NotificationDataManager.Instance.MarkMessageThreadAsRemovedFromPhone(notiData.Group, notiData.Tag, false);
                            }

                            break;
                        }

                    // These categories skip the existence check, so a repeated alarm or call
                    // produces a new message each time.
                    case NotificationCategory.Alarm:
                    case NotificationCategory.IncomingCall:
                        {
                            //Following types do not need to be kept in history
                            msg = new NotiTransferMsg(notificationInfo);

                            break;
                        }
                }
            }

            if(msg!=null)
            {
                // Every non-null message is wrapped and its Run awaited, so this method finishes
                // only after that work.
                var paramsMsg = new NotiTransferMsgEx(msg);
                await paramsMsg.Run();
            }
        }

        /// <summary>
        /// Clears all of this app's toasts from the notification history; any exception is logged
        /// and swallowed, so callers never see a failure.
        /// </summary>
        public static void RunCleanUpService()
        {
            try
            {
                ValueSet valueSet = new ValueSet();
                valueSet.Add("NotiType", InterProcessMsgType.CleanUp.ToString());

                LogManager.Instance.Write("");

                ToastNotificationManager.History.Clear();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }

        }

        public static void RunDisconnectInfoService()
        {
            LogManager.Instance.Write("");

            // The XML comes from BuildDisconnectedToastXml: a short toast with the app display
            // name as title and a localized body.
            string toastXml = BuildDisconnectedToastXml();

            // Passes the Disconnected message type name twice and an expiry seven seconds after
            // now.
            ShowToastNotification.ShowToast(
                toastXml,
                InterProcessMsgType.Disconnected.ToString(),
                InterProcessMsgType.Disconnected.ToString(),
                DateTimeOffset.Now.AddSeconds(7),
                false
            );
        }

        public static async Task RunUrlTransferService(string title, string body, string shareId, FileDataContract fileInfo = null)
        {
            LogManager.Instance.Write("");

            string iconPath = NotificationData.SharedContentsToastIconPath;

            // Awaited before the record is built; its result is not used here.
            await FlowFolders.GetFlowFolder();

            var nowTicks = DateTime.UtcNow.Ticks.ToString();

            NotificationData toastNotiData = NotificationData.GetDeferNotificationData(title, body, NotificationCategory.URL, iconPath, nowTicks, Guid.Empty, false, shareId);

            // The record is stored first, so the message below can reuse its generated Group and
            // Tag.
            NotificationDataManager.Instance.AddData(toastNotiData);

            var urlTransferMsg = new UrlTransferMsg(title, body, iconPath, toastNotiData.Group, toastNotiData.Tag);
            var msg = new UrlTransferMsgEx(urlTransferMsg);
            // Run is started but not awaited, so the returned task completes once the record has
            // been added.
            msg.Run();
        }

        public static async Task RunTextTransferService(string title, string body, string shareId)
        {
            LogManager.Instance.Write("");

            await FlowFolders.GetFlowFolder();

            var nowTicks = DateTime.UtcNow.Ticks.ToString();

            // The title is the connected phone's device name, not a caller value, and the icon is
            // the fixed text-transfer path.
            NotificationData toastNotiData = NotificationData.GetDeferNotificationData(RFCommSession.DeviceName, body, NotificationCategory.Text, NotificationData.TextTransferDefaultIconPath, nowTicks, Guid.Empty, false, shareId.ToString());

            NotificationDataManager.Instance.AddData(toastNotiData);

            // Unlike the URL path, this message also carries the record's UniqueID as a string.
            TextTransferMsg textTransferMsg = new TextTransferMsg(toastNotiData.Title, toastNotiData.Content, NotificationData.TextTransferDefaultIconPath, toastNotiData.Group, toastNotiData.Tag, toastNotiData.UniqueID.ToString());
            var msg = new TextTransferMsgEx(textTransferMsg);
            msg.Run();
        }

        /// <summary>
        /// Builds a file-transfer message, runs it, then launches the URI it produced so a protocol
        /// handler can take over.
        /// </summary>
        public static async Task RunWiFiDirectFileReceivingService(string title, string body, string createdTicks, string[] fileNames, ulong[] fileSizes, Guid[] uniqueIds, Guid[] fileShareIds, Guid[] folderGuids, string[] fileTokens, string[] relativeFilePaths, string[] dropFolderPaths, bool isAutomationTest, long msgId = 0, bool isOnlyForUIUpdate = false)
        {
            LogManager.Instance.Write("");

            FileTransferMsg msg = new FileTransferMsg(title, body, createdTicks, fileNames, fileSizes, false, uniqueIds, fileShareIds, folderGuids, fileTokens, relativeFilePaths, dropFolderPaths, isOnlyForUIUpdate);

            // Zero keeps the ID that FileTransferMsg set; any other value overrides it.
            if (msgId != 0)
                msg.ID = msgId;

            msg.DropPoint = new Point(-1, -1); //Do this before Run() since Run() checks for local phone
            var obj = new FileTransferMsgEx(msg);
            await obj.Run();

            // LaunchUri is read only after Run has been awaited.
            string launchUri = msg.LaunchUri.OriginalString;
            // Example: a launch URI "x" becomes "x;AutomationTest=true".
            if (isAutomationTest)
            {
                //For automation tests, put automationTest to true
                launchUri = launchUri + ";AutomationTest=true";
            }

            // The launch result is only logged; a false result raises nothing.
            bool launchResult = await Launcher.LaunchUriAsync(new Uri(launchUri));
            LogManager.Instance.Write("LaunchUriAsync : " + launchResult.ToString());
        }

        private static String BuildDisconnectedToastXml()
        {
            // The view-independent loader reads strings without needing a window.
            var resourceLoader = Windows.ApplicationModel.Resources.ResourceLoader.GetForViewIndependentUse();

            var toast = new ToastData()
            {
                Duration = DurationOption.Short,
                LaunchType = ActivationTypeOption.Protocol,
                TitleText = resourceLoader.GetString("DisplayName"),
                BodyStrings = { resourceLoader.GetString("VALNORIA_TOAST_BODY_DISCONNECTED_PHONE") }
            };

            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Returns the device name held by RFCommSession.
        /// </summary>
        public static String GetPhoneName() { return RFCommSession.DeviceName; }

        public static List<NotificationSessionInfo> NotificationSessionInfos
        {
            get
            {
                if (_notificationSessionInfos == null)
                {
                    _notificationSessionInfos = new List<NotificationSessionInfo>();
                }
                return _notificationSessionInfos;
            }

            set
            {
                // A null value is logged and replaced with an empty list below, keeping the
                // getter's non-null rule.
                _notificationSessionInfos = value;

                if (_notificationSessionInfos != null)
                {
                    LogManager.Instance.Write(String.Format("NotificationSessionInfos Count : {0}", _notificationSessionInfos.Count()));
                }
                else
                {
                    LogManager.Instance.Write("NotificationSessionInfos is null");
                    _notificationSessionInfos = new List<NotificationSessionInfo>();
                }
            }
        }

        /// <summary>
        /// With the default null the list is reset to empty; handlers then get the backing list
        /// itself, the same instance the property returns.
        /// </summary>
        public static void SetNotificationSessionInfos(List<NotificationSessionInfo> infos = null)
        {
            NotificationSessionInfos = infos;
            OnNotificationSessionInfosUpdated(_notificationSessionInfos);
        }

        public static string PhoneWifiDirectMacAddress
        {
            get
            {
                // Read-once: after setting "A", the first read returns "A" and clears it, and
                // later reads return "" until a new value is set.
                if(!string.IsNullOrEmpty(_phoneWifiDirectMacAddress))
                {
                    var red = _phoneWifiDirectMacAddress;
                    _phoneWifiDirectMacAddress = "";
                    return red;
                }
                return _phoneWifiDirectMacAddress;
            }
            set
            {
                // The value is logged as given, before it is stored.
                LogManager.Instance.Write("PhoneWifiDirectMacAddress(" + value + ")");
                _phoneWifiDirectMacAddress = value;
            }
        }
    }
}
