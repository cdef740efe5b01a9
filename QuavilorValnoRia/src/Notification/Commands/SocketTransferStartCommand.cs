/*
 * Handles the transfer-start message. Run takes the share id, offset and remaining count from the
 * SocketTransferStart section, logs them and passes them to ShareManager.ContinueFileTransfer.
 * Send builds the matching FlowMessage named RecvSocketTransferStartCommand and sends its JSON on
 * the flow session.
 */
using Quavilor.Foundation.Diagnostics;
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
            // Body and SocketTransferStart must be set on the received message. A null section
            // throws here, before the log lines.
            var message = this.Message.Body.SocketTransferStart;
            LogManager.Instance.Write("");
            LogManager.Instance.WriteMessage("  └ ShareId: " + message.ShareId);
            LogManager.Instance.WriteMessage("  └ Offset: " + message.Offset);
            LogManager.Instance.WriteMessage("  └ RemainCount: " + message.RemainCount);

            ShareManager.Instance.ContinueFileTransfer(message.ShareId, message.Offset, message.RemainCount);
        }

        public static async Task Send(string shareId, long offset, int remainCount)
        {
            LogManager.Instance.Write("");

            FlowMessage message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvSocketTransferStartCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.SocketTransferStart = new TransferStartDataContract();
            message.Body.SocketTransferStart.ShareId = shareId;
            message.Body.SocketTransferStart.Offset = offset;
            message.Body.SocketTransferStart.RemainCount = remainCount;

            var result = FlowMessage.ToJsonString(message);
            await FlowSessionManager.Instance.SendJsonString(result);
        }
    }
}
