/*
 * Routes events that arrive from the paired device into local storage, toasts and protocol
 * launches. Incoming notifications are checked against NotificationDataManager, stored when new,
 * wrapped in a NotiTransferMsg and handed to NotiTransferMsgEx.Run. Text and URL shares are stored
 * first and then presented through message objects built from the stored record's Group and Tag.
 * Received files go through FileTransferMsgEx, and the message's launch URI is then opened. A
 * static session-info list is shared with subscribers through the NotificationSessionInfosUpdated
 * event.
 */
namespace Quavilor.ValnoRia.Notification.Managers
{
    using Quavilor.Foundation.Diagnostics;
    using Quavilor.ValnoRia.Analytics;
    using Quavilor.ValnoRia.Analytics.Events.NonUI;
    using Quavilor.ValnoRia.Authentication.Identity;
    using Quavilor.ValnoRia.Notification.Configuration;
    using Quavilor.ValnoRia.Notification.Connection;
    using Quavilor.ValnoRia.Notification.Data;
    using Quavilor.ValnoRia.Notification.DataContracts;
    using Quavilor.ValnoRia.Notification.Messages;
    using Quavilor.ValnoRia.Notification.Toast;
    using Quavilor.Toast;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.ApplicationModel.Resources;
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;
    using Windows.Foundation.Collections;
    using Windows.Networking.Proximity;
    using Windows.Storage;
    using Windows.UI.Notifications;

    /// <summary>
    /// Every member is static, so the session list and the event are shared by every caller in the
    /// process.
    /// </summary>
    public class AppServiceManager
    {
        /// <summary>
        /// Created lazily by the getter, and replaced by the setter. A null value is turned into an
        /// empty list, so readers never see null.
        /// </summary>
        private static List<NotificationSessionInfo> _notificationSessionInfos = null;

        private static long _transferProgressInfo = 0;

        private static String _phoneWifiDirectMacAddress = "";

        /// <summary>
        /// The getter never returns null: it creates an empty list on first read, and the setter
        /// replaces a null assignment with an empty list.
        /// </summary>
        public static List<Data.NotificationSessionInfo> NotificationSessionInfos
        {
            get
            {
                if (_notificationSessionInfos == null)
                {
                    _notificationSessionInfos = new List<Data.NotificationSessionInfo>();
                }
                return _notificationSessionInfos;
            }
            set
            {
                _notificationSessionInfos = value;

                // The count is logged only for a real list. A null assignment is logged and then
                // replaced so that later reads and the update event work on an empty list.
                if (_notificationSessionInfos != null)
                {
                    LogManager.Instance.Write(String.Format("NotificationSessionInfos Count : {0}", _notificationSessionInfos.Count()));
                }
                else
                {
                    LogManager.Instance.Write(String.Format("NotificationSessionInfos is null"));

                    _notificationSessionInfos = new List<Data.NotificationSessionInfo>();
                }
            }
        }

        public static event EventHandler<List<Data.NotificationSessionInfo>> NotificationSessionInfosUpdated;

        /// <summary>
        /// The argument must not be null because its Count is read for logging before the event
        /// fires. Subscribers receive a null sender.
        /// </summary>
        public static void OnNotificationSessionInfosUpdated(List<Data.NotificationSessionInfo> notificationSessionInfos)
        {
            LogManager.Instance.Write(String.Format("OnNotificationSessionInfosUpdated info count : {0}", notificationSessionInfos.Count));
            NotificationSessionInfosUpdated?.Invoke(null, notificationSessionInfos);
        }

        /// <summary>
        /// Calling this with no argument clears the list. The setter turns null into a new empty
        /// list, and the backing field is then passed on, so subscribers get that empty list rather
        /// than null.
        /// </summary>
        public static void SetNotificationSessionInfos(List<Data.NotificationSessionInfo> infos = null)
        {
            NotificationSessionInfos = infos;
            OnNotificationSessionInfosUpdated(_notificationSessionInfos);
        }
        /// <summary>
        /// Run notification service
        /// </summary>
        public static async Task RunNotificationService(NotificationData notificationInfo)
        {
            // msg stays null for a null input or an unhandled category, and then nothing is run.
            NotiTransferMsg msg = null;
            ValueSet valueSet = new ValueSet();

            if (notificationInfo != null)
            {
                LogManager.Instance.Write($"Category : {notificationInfo.NotiCategory}");

                switch (notificationInfo.NotiCategory)
                {
                    case NotificationCategory.General:
                    case NotificationCategory.Alert:
                    case NotificationCategory.Message:
                    case NotificationCategory.MissedCall:
                        // A notification that is already stored ends the call here: nothing is
                        // stored again and no message is shown.
                        if (await NotificationDataManager.Instance.NotificationExist(notificationInfo))
                        {
                            return;
                        }

                        // The same object is passed to the message and to AddData, so both see
                        // IsMine as false.
                        notificationInfo.IsMine = false;
                        msg = new NotiTransferMsg(notificationInfo);

                        NotificationDataManager.Instance.AddData(notificationInfo, true);
                        break;
                    case NotificationCategory.Removed:
                        msg = new NotiTransferMsg(notificationInfo);

                        // The stored notification is matched by Ticks, and the first match wins.
                        // If none matches, the message still runs but no thread is marked as
                        // removed.
                        var noti = (await NotificationDataManager.Instance.GetNotificationDataList(false)).Where(n => n.Ticks == notificationInfo.Ticks).FirstOrDefault();
                        if (noti != null)
                        {
                            LogManager.Instance.Write("Notification type : REMOVED - Group(" + noti.Group + ") Tag(" + noti.Tag + ")");
                            NotificationDataManager.Instance.MarkMessageThreadAsRemovedFromPhone(noti.Group, noti.Tag, false);
                        }

                        break;
                    // Alarms and incoming calls are forwarded only; they are never added to
                    // NotificationDataManager.
                    case NotificationCategory.Alarm:
                    case NotificationCategory.IncomingCall:
                        msg = new NotiTransferMsg(notificationInfo);
                        break;
                }
            }

            if (msg != null)
            {
                NotiTransferMsgEx msgControl = new NotiTransferMsgEx(msg);
                await msgControl.Run();
            }
        }

        /// <summary>
        /// Clears this app's toast history. Any exception is logged with its stack trace and
        /// swallowed, so callers never see a failure.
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
                LogManager.Instance.Write($"Exception : {e.Message}");
                LogManager.Instance.Write(e.StackTrace);
            }
        }

        public static void RunDisconnectInfoService()
        {
            LogManager.Instance.Write("");
            // Both the tag and group arguments are the Disconnected type name, and the toast
            // expires seven seconds after it is shown.
            ShowToastNotification.ShowToast(BuildDisconnectedToastXml(), InterProcessMsgType.Disconnected.ToString(), InterProcessMsgType.Disconnected.ToString(), DateTimeOffset.Now.AddSeconds(7), false);
        }

        public static async Task RunUrlTransferService(string title, string body, string shareId, FileDataContract fileInfo = null)
        {
            LogManager.Instance.Write("");

            string iconPath = NotificationData.SharedContentsToastIconPath;

            await FlowFolders.GetFlowFolder();

            // The current UTC tick count, as a string, is the identifier handed to
            // GetDeferNotificationData for this record.
            string diff = DateTime.UtcNow.Ticks.ToString();
            NotificationData textData = NotificationData.GetDeferNotificationData(title, body, NotificationCategory.URL, iconPath, diff, Guid.Empty, false, shareId, "", 0, "", "", false);

            NotificationDataManager.Instance.AddData(textData, true);
            // The message takes its Group and Tag from the stored record, which links the shown
            // item to the history entry.
            UrlTransferMsgEx msgControl = new UrlTransferMsgEx(new UrlTransferMsg(title, body, iconPath, textData.Group, textData.Tag));
            // Run is not awaited, so the analytics event below is logged without waiting for
            // presentation to finish.
            msgControl.Run();

            ValnoRiaAnalytics.Log(new FlowHistoryTextReceivedEventLog()
                .AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }

        public static async Task RunTextTransferService(string title, string body, string shareId)
        {

            LogManager.Instance.Write("");

            await FlowFolders.GetFlowFolder();

            string diff = DateTime.UtcNow.Ticks.ToString();
            // The stored title is ValnoRiaSettings.PhoneDeviceName rather than the title argument,
            // and the message below reuses the stored Title, Content, Group, Tag and UniqueID.
            NotificationData textData = NotificationData.GetDeferNotificationData(ValnoRiaSettings.PhoneDeviceName, body,
                    NotificationCategory.Text, NotificationData.TextTransferDefaultIconPath, diff, Guid.Empty, false,
                    shareId.ToString(), "", 0, "", "", false);

            NotificationDataManager.Instance.AddData(textData, true);
            TextTransferMsgEx msgControl = new TextTransferMsgEx(new TextTransferMsg(textData.Title, textData.Content, NotificationData.TextTransferDefaultIconPath, textData.Group, textData.Tag, textData.UniqueID.ToString()));
            // Run is not awaited here either; the method continues straight to analytics.
            msgControl.Run();

            ValnoRiaAnalytics.Log(new FlowHistoryTextReceivedEventLog()
                .AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }

        /// <summary>
        /// The parallel arrays describe one file per index and are passed to FileTransferMsg in the
        /// same order. isOnlyForUIUpdate is forwarded unchanged.
        /// </summary>
        public static async Task RunWiFiDirectFileReceivingService(string title, string body, string createdTicks, string[] fileNames, ulong[] fileSizes, Guid[] uniqueIds, Guid[] fileShareIds, Guid[] folderGuids, string[] fileTokens, string[] relativeFilePaths, string[] dropFolderPaths, bool isAutomationTest, long msgId = 0, bool isOnlyForUIUpdate = false)
        {
            LogManager.Instance.Write("");

            FileTransferMsg msg = new FileTransferMsg(title, body, createdTicks, fileNames, fileSizes, false, uniqueIds, fileShareIds, folderGuids, fileTokens, relativeFilePaths, dropFolderPaths, isOnlyForUIUpdate, false);

            // Zero means no ID was supplied, so the message keeps the ID it was created with. Any
            // other value overrides it.
            if (msgId != 0)
            {
                msg.ID = msgId;
            }

            // A drop point of (-1, -1) is set on every message built here.
            msg.DropPoint = new Point(-1, -1);
            FileTransferMsgEx msgControl = new FileTransferMsgEx(msg);
            await msgControl.Run();

            // LaunchUri is read only after Run has been awaited, so it reflects whatever Run left
            // on the message.
            string uri = msg.LaunchUri.OriginalString;

            if (isAutomationTest == true)
            {
                // The flag is appended with a semicolon. For example, a launch URI ending in
                // "Id=5" becomes "Id=5;AutomationTest=true".
                uri += ";" + "AutomationTest=true";
            }

            var result = await global::Windows.System.Launcher.LaunchUriAsync(new Uri(uri));

            // The launch result is logged only; failure does not change the flow.
            LogManager.Instance.Write("LaunchUriAsync : " + result.ToString());
        }

        /// <summary>
        /// The short, protocol-activated toast takes its title and body from the app's resources,
        /// so the text follows the current language.
        /// </summary>
        private static string BuildDisconnectedToastXml()
        {
            ToastData toastData = new ToastData();
            ResourceLoader resourceLoader = ResourceLoader.GetForViewIndependentUse();

            toastData.Duration = DurationOption.Short;
            toastData.LaunchType = ActivationTypeOption.Protocol;
            toastData.TitleText = resourceLoader.GetString("DisplayName");
            toastData.BodyStrings.Add(resourceLoader.GetString("VALNORIA_TOAST_BODY_DISCONNECTED_PHONE"));

            return toastData.GetToastXmlString();
        }

        /// <summary>
        /// Returns the name held by RFCommSession, without checking it.
        /// </summary>
        public static string GetPhoneName()
        {
            return RFCommSession.DeviceName;
        }

        public static async Task RunClipboardService(Boolean isOn)
        {
            LogManager.Instance.Write("");

            var inOn = isOn ? "On" : "Off";
            // Builds "sec-uap-valnoria:Clipboard?Status=On" or "...Status=Off". The launch
            // result is not checked.
            var result = await global::Windows.System.Launcher.LaunchUriAsync(new Uri("sec-uap-valnoria:Clipboard?Status=" + inOn));
        }
    }
}
