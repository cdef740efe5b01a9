/*
 * Handles the phone's report that a reply sent from here could not be delivered. When the message
 * carries a FlowKey and its IsReplyFailed flag is set, the matching message thread is marked as
 * reply-failed. Otherwise the command only writes log lines. The body and its Notification are
 * read without null checks, so both must be present.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Localization.Resource;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ReplyFailedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ReplyFailedCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            NotificationDataContract notificationDataContract = Message.Body.Notification;
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            LogManager.Instance.WriteMessage(" [ReplyFailedCommand][Run]");

            LogManager.Instance.WriteMessage("  └ FlowKey: " + notificationDataContract.FlowKey);
            LogManager.Instance.WriteMessage("  └ Ticks: " + notificationDataContract.Ticks.ToString());
            LogManager.Instance.WriteMessage("  └ IsReplyFailed: " + notificationDataContract.IsReplyFailed.ToString());

            // Ex) android$$@$$com.quavilor.android.messaging$$@$$ThreadID=6599;$$@$$content://mms-sms/conversations/6599|notification_id$$@$$-1640068866
            if (!string.IsNullOrEmpty(notificationDataContract.FlowKey) && notificationDataContract.IsReplyFailed)
            {
                var key = notificationDataContract.FlowKey.Split('|').Last();
                // The thread is found by the tag FlowKeyManager derives from the full FlowKey
                // together with the notification ticks. It is marked with true.
                var tag = FlowKeyManager.Instance.GetTag(notificationDataContract.FlowKey);
                NotificationDataManager.Instance.MarkMessageThreadAsReplyFailed(tag, notificationDataContract.Ticks, true);
            }
        }
    }
}
