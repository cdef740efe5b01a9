/*
 * Run turns a removal message from the phone into a NotificationData of category Removed that
 * carries only the ticks. It passes that record to the notification service, the same path
 * NotificationCommand uses for new notifications. Send asks the phone to remove one notification
 * by key, or all of them when the key is null.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class RemoveNotificationCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public RemoveNotificationCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {

            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            LogManager.Instance.WriteMessage(" [RemoveNotificationCommand][Run]");
            
            NotificationDataContract notificationDataContract = Message.Body.Notification;

            // Only the ticks identify which notification to remove. Unlike NotificationCommand,
            // they are passed through without clamping.
            NotificationData noti = new NotificationData
            {
                NotiCategory = NotificationCategory.Removed,
                Ticks = notificationDataContract.Ticks
            };

            LogManager.Instance.WriteMessage(" ** BODY(RemoveNotification):");
            LogManager.Instance.WriteMessage(string.Format("   └ Ticks - {0}", noti.Ticks));

            await AppServiceManager.RunNotificationService(noti);
        }

        public static async Task Send(string key)
        {
            LogManager.Instance.Write();
            
            string output = string.Empty;

            // Only null selects remove-all. An empty string is still sent as a single-key request.
            if (key != null)
            {
                output = FlowMessage.ToRemoveJsonString(key);
            }
            else
            {
                output = FlowMessage.ToRemoveAllJsonString();
            }

            await FlowSessionManager.Instance.SendJsonString(output);
        }

    }
}
