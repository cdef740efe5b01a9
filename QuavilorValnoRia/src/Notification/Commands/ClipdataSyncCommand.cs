/*
 * Moves clipboard data between this machine and the connected device. Run hands the received
 * clipboard body to ClipboardManager.ProcessReceiveClipboardData. Each static Send overload builds
 * a FlowMessage with Cmd set to the RecvClipdataSyncCommand name. It wraps a
 * ClipboardSyncDataContract in a new body, serializes it with FlowMessage.ToJsonString and writes
 * it through the shared session. The overloads differ only in what the contract carries: a sync
 * on/off flag, a clipboard type with text, or a type with text and a file list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class ClipdataSyncCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ClipdataSyncCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            var data = Message.Body.Clipboard;
            await ClipboardManager.Instance.ProcessReceiveClipboardData(data);
        }

        public async static Task Send(bool isSync)
        {
            LogManager.Instance.Write();
            var message = new FlowMessage();
            // Cmd carries the enum member's name as text rather than its number.
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            message.Body = new FlowMessageBody();

            ClipboardSyncDataContract data = new ClipboardSyncDataContract(isSync);
            message.Body.Clipboard = data;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(message));
        }

        public async static Task Send(ClipboardType type, string clipData)
        {
            LogManager.Instance.Write();
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            message.Body = new FlowMessageBody();

            // The ClipboardType is cast to int, so the contract carries the enum's numeric value.
            ClipboardSyncDataContract data = new ClipboardSyncDataContract((int)type, clipData);
            message.Body.Clipboard = data;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(message));
        }

        public async static Task Send(ClipboardType type, string clipData, List<FileDataContract> fileList)
        {
            LogManager.Instance.Write();
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            message.Body = new FlowMessageBody();

            // The file list is passed along as given; no check is made here for null or empty
            // lists.
            ClipboardSyncDataContract data = new ClipboardSyncDataContract((int)type, clipData, fileList);
            message.Body.Clipboard = data;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(message));
        }
    }
}
