/*
 * Reports the end of a socket file transfer in both directions. Run reads the completion contract
 * from the message body, logs each field, and passes the fields to the share manager so it can
 * continue or finish the share. Send fills the same four fields into a new contract under
 * RecvSocketTransferCompletedCommand and sends it as JSON.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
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
            // Run reads the body without a null check, so the message must carry a
            // SocketTransferCompleted body.
            TransferCompletedDataContract socketTransferCompleted = Message.Body.SocketTransferCompleted;

            LogManager.Instance.Write("");
            LogManager.Instance.WriteMessage("  └ IsSuccess: " + socketTransferCompleted.IsSuccess);
            LogManager.Instance.WriteMessage("  └ ShareId: " + socketTransferCompleted.ShareId);
            LogManager.Instance.WriteMessage("  └ IsSend: " + socketTransferCompleted.IsSend);
            LogManager.Instance.WriteMessage("  └ RemainCount: " + socketTransferCompleted.RemainCount);

            // Success, share id, direction and remaining count go to the share manager in the same
            // order Send writes them.
            await ShareManager.Instance.ContinueFileTransfer(
                socketTransferCompleted.IsSuccess,
                socketTransferCompleted.ShareId,
                socketTransferCompleted.IsSend,
                socketTransferCompleted.RemainCount);
        }

        /// <summary>
        /// Builds a fresh body whose only filled member is the completion contract.
        /// </summary>
        public static async Task Send(bool isSuccess, string shareId, bool isSend, int remainCount)
        {
            LogManager.Instance.Write("");

            FlowMessage command = new FlowMessage();
            command.Cmd = FlowCommandType.RecvSocketTransferCompletedCommand.ToString();
            command.Body = new FlowMessageBody();
            command.Body.SocketTransferCompleted = new TransferCompletedDataContract();
            command.Body.SocketTransferCompleted.IsSuccess = isSuccess;
            command.Body.SocketTransferCompleted.ShareId = shareId;
            command.Body.SocketTransferCompleted.IsSend = isSend;
            command.Body.SocketTransferCompleted.RemainCount = remainCount;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(command));
        }
    }
}
