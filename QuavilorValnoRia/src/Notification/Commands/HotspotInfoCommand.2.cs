/*
 * Applies hotspot state reported by the phone. Run first stores the status and support flags in
 * HotspotControlManager and only then asks FlowSessionManager to refresh its notification session
 * info.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Updates hotspot status and support from the phone; a message without a hotspot body is
    /// ignored.
    /// </summary>
    public class HotspotInfoCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public HotspotInfoCommand(FlowMessage message)
        {
            this.Message = message;
        }

        /// <summary>
        /// The method contains no await, so it runs synchronously; a null Message does not throw at
        /// the call but faults the returned task.
        /// </summary>
        public async Task Run()
        {
            LogManager.Instance.Write("");
            if (Message.Body != null && Message.Body.Hotspot != null)
            {
                HotspotControlManager.Instance.SetStatus(Message.Body.Hotspot.HotspotStatus, Message.Body.Hotspot.HotspotSupport);
                // Runs only after SetStatus, so the refresh happens once the new hotspot values
                // are stored.
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }
    }
}
