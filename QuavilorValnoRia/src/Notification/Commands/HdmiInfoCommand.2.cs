/*
 * Applies an HDMI status update from the phone: when the message carries Hdmi data, Run stores
 * IsConnected on MirroringManager and refreshes session info; otherwise it only logs.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class HdmiInfoCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public HdmiInfoCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            if (Message.Body != null && Message.Body.Hdmi != null)
            {
                MirroringManager.Instance.IsHdmiConnected = Message.Body.Hdmi.IsConnected;
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }
    }
}
