/*
 * Handles stopping a share in both directions, with the share id carried in the message's Result
 * field rather than in the body. Run passes the received id to ShareManager, which waits before
 * stopping. Send builds a RecvShareStopCommand message and sends it as JSON.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ShareStopCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ShareStopCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            string shareId = Message.Result;

            await ShareManager.Instance.WaitAndRunShareStopCommand(shareId);
        }

        public static async Task Send(string shareId)
        {
            LogManager.Instance.Write();

            FlowMessage flowMessage = new FlowMessage();
            flowMessage.Cmd = FlowCommandType.RecvShareStopCommand.ToString();
            // A null share id is sent as an empty string, so Result is never null.
            flowMessage.Result = !string.IsNullOrEmpty(shareId) ? shareId : string.Empty;
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(flowMessage));
        }
    }
}
