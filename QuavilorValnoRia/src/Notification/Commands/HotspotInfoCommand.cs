/*
 * Copies the hotspot status and support flag reported by the peer into HotspotControlManager, then
 * refreshes the notification session infos. A message without a body or hotspot section is ignored
 * apart from the log entry.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class HotspotInfoCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public HotspotInfoCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            if (Message.Body != null && Message.Body.Hotspot != null)
            {
                HotspotControlManager.Instance.SetStatus(Message.Body.Hotspot.HotspotStatus, Message.Body.Hotspot.HotspotSupport);

                // Refreshed only after SetStatus, so the session infos see the new hotspot state.
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }
    }
}
