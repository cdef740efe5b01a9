/*
 * Signals the start of a socket file transfer. Run reads share id, offset and remaining count from
 * the body and passes them to the share manager's offset-based ContinueFileTransfer overload. Send
 * packs the same values under RecvSocketTransferStartCommand.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SocketTransferStartCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SocketTransferStartCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            // Run requires the message to carry a SocketTransferStart body.
            TransferStartDataContract socketTransferStart = Message.Body.SocketTransferStart;

            LogManager.Instance.Write("");
            LogManager.Instance.WriteMessage("  └ ShareId: " + socketTransferStart.ShareId);
            LogManager.Instance.WriteMessage("  └ Offset: " + socketTransferStart.Offset);
            LogManager.Instance.WriteMessage("  └ RemainCount: " + socketTransferStart.RemainCount);

            ShareManager.Instance.ContinueFileTransfer(socketTransferStart.ShareId, socketTransferStart.Offset, socketTransferStart.RemainCount);
        }

        public static async Task Send(string shareId, long offset, int remainCount)
        {
            LogManager.Instance.Write("");

            FlowMessage command = new FlowMessage();
            command.Cmd = FlowCommandType.RecvSocketTransferStartCommand.ToString();
            command.Body = new FlowMessageBody();
            command.Body.SocketTransferStart = new TransferStartDataContract();
            command.Body.SocketTransferStart.ShareId = shareId;
            // Offset is a long, so byte positions beyond the int range fit.
            command.Body.SocketTransferStart.Offset = offset;
            command.Body.SocketTransferStart.RemainCount = remainCount;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(command));
        }
    }
}
