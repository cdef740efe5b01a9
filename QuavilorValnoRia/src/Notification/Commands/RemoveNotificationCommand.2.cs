/*
 * Handles notification removal in both directions. Run reads the ticks from an incoming phone
 * message, wraps them in an entry whose category marks it as removed, and hands that entry to the
 * notification service. Send goes the other way: it builds a JSON request to remove one
 * notification or all of them, and sends it over the flow session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Messages;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Turns a removal from the phone into a Removed entry identified only by its ticks.
    /// </summary>
    public class RemoveNotificationCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public RemoveNotificationCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [RemoveNotificationCommand][Run]");

            // Run reads Message.Body.Notification without a null check, so a removal message must
            // carry a notification body.
            NotificationDataContract notification = Message.Body.Notification;
            NotificationData data = new NotificationData();

            data.NotiCategory = NotificationCategory.Removed;
            // Unlike NotificationCommand, these ticks are not checked against
            // DateTime.MaxValue.Ticks, so the phone's value is passed through unchanged.
            data.Ticks = notification.Ticks;

            LogManager.Instance.WriteMessage(" ** BODY(RemoveNotification):");
            LogManager.Instance.WriteMessage($"   └ Ticks - {data.Ticks}");

            // Only NotiCategory and Ticks are set on the entry before it is handed on.
            await AppServiceManager.RunNotificationService(data);
        }

        /// <summary>
        /// A null key asks the phone to remove all notifications; any other key, including an empty
        /// one, removes that single notification.
        /// </summary>
        public static async Task Send(string key)
        {
            LogManager.Instance.Write("");
            // One of the two branches below always replaces this empty value.
            string removeNotificationCommand = string.Empty;
            if (key != null)
            {
                removeNotificationCommand = FlowMessage.ToRemoveJsonString(key);
            }
            else
            {
                removeNotificationCommand = FlowMessage.ToRemoveAllJsonString();
            }

            await FlowSessionManager.Instance.SendJsonString(removeNotificationCommand);
        }
    }
}
