/*
 * Applies an HDMI connection update from the connected device. When the body carries HDMI data,
 * Run sets MirroringManager's IsHdmiConnected and refreshes the notification session info; other
 * messages are only logged.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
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
            LogManager.Instance.Write();

            // update hdmi connection status
            if (this.Message.Body != null && this.Message.Body.Hdmi != null)
            {
                MirroringManager.Instance.IsHdmiConnected = this.Message.Body.Hdmi.IsConnected;
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }
    }
}
