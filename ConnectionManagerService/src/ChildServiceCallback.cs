/*
 * Forwards events from a child service to the current app communication channel. Each method calls
 * a remote method with the same name and passes its payload unchanged: JSON strings, host names,
 * paths and integer codes. The class keeps no state of its own and reads only the static current
 * channel. When there is no current channel, the null-conditional call skips the send, and the
 * event is dropped without an error.
 */
using Quavilor.ApplicationModel.AppService;
using Quavilor.Foundation.Diagnostics;

namespace ConnectionManagerService
{
    public class ChildServiceCallback : IChildServiceCallback
    {
        /// <summary>
        /// Returns a new instance on each call. Instances have no fields, so any one of them
        /// behaves like any other.
        /// </summary>
        public static ChildServiceCallback CreateCallback()
        {
            return new ChildServiceCallback();
        }

        public void NotificationSessionInfosUpdated(string jsonNotificationSessionInfos)
        {
            // The JSON text is forwarded as is and is not parsed or checked here.
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "NotificationSessionInfosUpdated", jsonNotificationSessionInfos);
        }

        public void NotificationDataUpdated(string jsonSQLiteCompletedEventArgs)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "NotificationDataUpdated", jsonSQLiteCompletedEventArgs);
        }

        public void OnWiFiDirectConnected(string localHostName)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnWiFiDirectConnected", localHostName);
        }

        public void OnWiFiDirectDisconnected(int reason)
        {
            // The integer reason is boxed and sent unchanged; its meaning is not interpreted in
            // this class.
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnWiFiDirectDisconnected", reason);
        }

        public void OnWiFiDirectStatusChanged(int status)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnWiFiDirectStatusChanged", status);
        }

        public void OnFileTransferProgressChanged(string jsonArgs)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnFileTransferProgressChanged", jsonArgs);
        }

        public void OnFileTransferFinished(int reason)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnFileTransferFinished", reason);
        }

        public void OnSessionClosed()
        {
            // The cast makes the argument array itself null, rather than an array holding a single
            // null element.
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnSessionClosed", (object[])null);
        }

        public void OnIncomingCallStatusChanged(string callStatus)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnIncomingCallStatusChanged", callStatus);
        }

        public void OnWiFiDirectMacReceived(string mac)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnWiFiDirectMacReceived", mac);
        }

        public void OnClipboardStatusChanged(int status)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnClipboardStatusChanged", status);
        }

        public void OnClipboardChangedEventRequested(string jsonClipboardData)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnClipboardChangedEventRequested", jsonClipboardData);
        }

        public void OnFileSystemChanged(string fullPath)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnFileSystemChanged", fullPath);
        }

        public void OnDragStart(string jsonDragStartEventArgs)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnDragStart", jsonDragStartEventArgs);
        }

        public void OnDeleteEnrollmentReceived()
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnDeleteEnrollmentReceived", (object[])null);
        }
        public void OnMainServerOpened(string cmdType, string hostName, int mainPortNum, int version)
        {
            // This is the only method that logs. The log line is written even when no channel is
            // current and nothing is sent.
            LogManager.Instance.Write("Run main server open function");
            // The four values are sent in this order, so the receiving method must expect the same
            // order.
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnMainServerOpened", cmdType, hostName, mainPortNum, version);
        }
    }
}
