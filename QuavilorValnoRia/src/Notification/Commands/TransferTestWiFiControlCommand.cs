/*
 * A test command for Wi-Fi control. Run only writes an empty log line. The internal Send passes a
 * JSON string built by the caller to the flow session as it is, without building or checking a
 * FlowMessage.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class TransferTestWiFiControlCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public TransferTestWiFiControlCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        internal static async Task Send(string jsonString)
        {
            LogManager.Instance.Write("");

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }
    }
}
