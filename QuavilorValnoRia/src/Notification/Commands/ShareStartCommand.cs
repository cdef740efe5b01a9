/*
 * Run forwards the list of share contents received from the phone to ShareManager, which waits
 * before starting the share. Send wraps an outgoing list in a FlowMessage whose Cmd is
 * RecvShareStartCommand and sends it as JSON through the flow session.
 */
using Quavilor.Foundation.Diagnostics;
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
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            List<ShareContentsDataContract> shareContentsDataContractList = Message.Body.ShareContentsList;
            
            await ShareManager.Instance.WaitAndRunShareStartCommand(shareContentsDataContractList);
        }

        public static async Task Send(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write();

            FlowMessage flowMessage = new FlowMessage();
            // Cmd carries the enum member's name as text, and the receiving side dispatches on
            // that string.
            flowMessage.Cmd = FlowCommandType.RecvShareStartCommand.ToString();
            flowMessage.Body = new FlowMessageBody();
            // A fresh body is created because a new FlowMessage is not shown to come with one, and
            // the list is stored on it.
            flowMessage.Body.ShareContentsList = shareContentsList;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(flowMessage));
        }
    }
}
