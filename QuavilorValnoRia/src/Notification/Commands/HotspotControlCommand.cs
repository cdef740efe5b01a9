/*
 * Reacts to a hotspot-control message from the peer device by choosing one of three branches. A
 * hotspot body whose Result is "true" makes HotspotControlManager connect with the supplied SSID,
 * MAC address and password. A top-level Result of CANT_TURN_ON records that the phone could not
 * turn the hotspot on and reports the hotspot as disabled. A top-level Result of DISABLE picks a
 * failure reason from the file-sharing state and the current hotspot status, then reports
 * disabled. Any other message does nothing.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class HotspotControlCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        private const string DisableString = "DISABLE";
        private const string CantTurnOnWiFiFromPhoneString = "CANT_TURN_ON";

        public HotspotControlCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();

            // The body check runs first, so a message whose hotspot body says "true" connects even
            // if its top-level Result is DISABLE.
            if (Message.Body != null && Message.Body.Hotspot != null && Message.Body.Hotspot.Result == "true")
            {
                await HotspotControlManager.Instance.Connect(Message.Body.Hotspot.HotSpotSSID, Message.Body.Hotspot.HotSpotMacAddr, Message.Body.Hotspot.HotSpotPassword);
            }
            else if(Message.Result == CantTurnOnWiFiFromPhoneString)
            {
                HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.FailedTurnOnHotspotFromPhone;
                HotspotControlManager.Instance.OnDisabled(true);
            }
            else if (Message.Result == DisableString)
            {
                // FileShareDuplicated is only recorded while a file share is running and the
                // hotspot is already Connected or Starting.
                if (ShareManager.Instance.IsFileSharing)
                {
                    if (HotspotControlManager.Instance.HotspotStatus == HotspotStatus.Connected ||
                        HotspotControlManager.Instance.HotspotStatus == HotspotStatus.Starting)
                    {
                        HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.FileShareDuplicated;
                    }
                }

                // This check runs after the file-sharing one and overwrites it. While Starting,
                // the reason always ends as DisabledByPhone, so FileShareDuplicated survives only
                // in the Connected state.
                if (HotspotControlManager.Instance.HotspotStatus == HotspotStatus.Starting)
                {
                    HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.DisabledByPhone;
                }

                HotspotControlManager.Instance.OnDisabled(true);
            }
        }
        
    }
}
