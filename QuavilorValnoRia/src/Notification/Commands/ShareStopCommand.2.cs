/*
 * Carries the share-stop exchange. Run reads the share id from the message Result and passes it to
 * the share manager. Send builds the outgoing stop message.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Messages;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ShareStopCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ShareStopCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            string shareId = Message.Result;
            await ShareManager.Instance.WaitAndRunShareStopCommand(shareId);
        }

        public static async Task Send(string shareId)
        {
            LogManager.Instance.Write("");
            // Sending a stop first resets the file-transfer host state to normal.
            ServiceStateManager.Instance.SetState(ServiceStateType.FileTransferHost, FileTransferHostState.FileTransferNormal.ToString());
            FlowMessage command = new FlowMessage();
            command.Cmd = FlowCommandType.RecvShareStopCommand.ToString();
            // A null share id is sent as an empty string.
            command.Result = !string.IsNullOrEmpty(shareId) ? shareId : string.Empty;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(command));
        }
    }
}
