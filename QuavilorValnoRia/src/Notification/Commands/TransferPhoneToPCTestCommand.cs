/*
 * A test flow command. Run only writes an empty log line. Send builds a FlowMessage named
 * RecvTransferPhoneToPCTestCommand whose Result holds the file type, serializes it and sends it on
 * the flow session. Send is internal, so only code in this assembly can issue the message.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class TransferPhoneToPCTestCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public TransferPhoneToPCTestCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");

        }

        internal static async Task Send(string id, string fileType, int count)
        {
            LogManager.Instance.Write("");

            var flowMessage = new FlowMessage()
            {
                Cmd = FlowCommandType.RecvTransferPhoneToPCTestCommand.ToString(),
                Result = fileType,
            };

            string message = FlowMessage.ToJsonString(flowMessage);
            await FlowSessionManager.Instance.SendJsonString(message);
        }
    }
}
