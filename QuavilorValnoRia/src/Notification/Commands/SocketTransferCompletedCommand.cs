/*
 * Carries the transfer-completed message in both directions. Run reads the SocketTransferCompleted
 * section of a received message, logs its four fields and passes them to
 * ShareManager.ContinueTransfer. Send fills the same four fields into a new FlowMessage named
 * RecvSocketTransferCompletedCommand, serializes it and sends it through the flow session. Both
 * halves use the same field set, so a field added to one must be added to the other.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SocketTransferCompletedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SocketTransferCompletedCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            // Body and its SocketTransferCompleted section must be set. If either is null, this
            // access throws before anything is logged or forwarded.
            var message = this.Message.Body.SocketTransferCompleted;
            LogManager.Instance.Write("");
            LogManager.Instance.WriteMessage("  └ IsSuccess: " + message.IsSuccess);
            LogManager.Instance.WriteMessage("  └ ShareId: " + message.ShareId);
            LogManager.Instance.WriteMessage("  └ IsSend: " + message.IsSend);
            LogManager.Instance.WriteMessage("  └ RemainCount: " + message.RemainCount);

            await ShareManager.Instance.ContinueTransfer(message.IsSuccess, message.ShareId, message.IsSend, message.RemainCount);
        }

        public static async Task Send(bool isSuccess, string shareId, bool isSend, int remainCount)
        {
            LogManager.Instance.Write("");

            FlowMessage message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvSocketTransferCompletedCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.SocketTransferCompleted = new TransferCompletedDataContract();
            message.Body.SocketTransferCompleted.IsSuccess = isSuccess;
            message.Body.SocketTransferCompleted.ShareId = shareId;
            message.Body.SocketTransferCompleted.IsSend = isSend;
            message.Body.SocketTransferCompleted.RemainCount = remainCount;

            var result = FlowMessage.ToJsonString(message);
            await FlowSessionManager.Instance.SendJsonString(result);
        }
    }
}
