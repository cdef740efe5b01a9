/*
 * Carries the share-start exchange in both directions. Run hands the received share contents list
 * to the share manager's wait-and-run entry point. Send wraps a list in a RecvShareStartCommand
 * message.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ShareStartCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ShareStartCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            var receivedShareContentsList = Message.Body.ShareContentsList;
            await ShareManager.Instance.WaitAndRunShareStartCommand(receivedShareContentsList);
        }

        public static async Task Send(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("");

            FlowMessage command = new FlowMessage();
            command.Cmd = FlowCommandType.RecvShareStartCommand.ToString();
            command.Body = new FlowMessageBody();
            command.Body.ShareContentsList = shareContentsList;

            // The list is serialized into the message body and sent as JSON over the flow session.
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(command));
        }
    }
}
