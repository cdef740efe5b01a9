/*
 * Handles a message from the phone reporting that a reply could not be delivered. Run logs the key
 * fields and then marks the matching message thread as reply-failed.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ReplyFailedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ReplyFailedCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            NotificationDataContract notification = Message.Body.Notification;

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [ReplyFailedCommand][Run]");

            LogManager.Instance.WriteMessage("  └ FlowKey: " + notification.FlowKey);
            LogManager.Instance.WriteMessage("  └ Ticks: " + notification.Ticks);
            LogManager.Instance.WriteMessage("  └ IsReplyFailed: " + notification.IsReplyFailed);

            // A mark is made only when FlowKey is non-empty and IsReplyFailed is true. The FlowKey
            // maps to the thread tag, and that tag goes to the data manager together with the
            // notification Ticks.
            if (!string.IsNullOrEmpty(notification.FlowKey))
            {
                if (notification.IsReplyFailed)
                {
                    string tag = FlowKeyManager.Instance.GetTag(notification.FlowKey);

                    NotificationDataManager.Instance.MarkMessageThreadAsReplyFailed(tag, notification.Ticks, true, 0);
                }
            }
        }
    }
}
