/*
 * Reacts to the phone's answer to a hotspot request. When the hotspot body reports "true", it
 * connects using the given SSID, MAC and password. Otherwise the top-level Message.Result chooses
 * a failure reason, and the hotspot is reported as disabled.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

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
            LogManager.Instance.Write("");
            // Result is compared as the exact string "true", not parsed, so "True" falls through
            // to the other branches.
            if (Message.Body != null && Message.Body.Hotspot != null && Message.Body.Hotspot.Result == "true")
            {
                await HotspotControlManager.Instance.Connect(Message.Body.Hotspot.HotSpotSSID, Message.Body.Hotspot.HotSpotMacAddr, Message.Body.Hotspot.HotSpotPassword);
            }
            else if (Message.Result == CantTurnOnWiFiFromPhoneString)
            {
                HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.FailedTurnOnHotspotFromPhone;
                HotspotControlManager.Instance.OnDisabled(true);
            }
            else if (Message.Result == DisableString)
            {
                // FileShareDuplicated wins over DisabledByPhone; when neither condition holds, the
                // earlier failure reason is left unchanged.
                if (ShareManager.Instance.IsFileSharing && HotspotControlManager.Instance.HotspotStatus != Data.HotspotStatus.Stopping)
                {
                    HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.FileShareDuplicated;
                }
                else if (HotspotControlManager.Instance.HotspotStatus == Data.HotspotStatus.Starting)
                { 
                    HotspotControlManager.Instance.HotspotFailedReason = HotspotFailedReason.DisabledByPhone;
                }

                // Called in every DISABLE case; Result values other than the two constants do
                // nothing.
                HotspotControlManager.Instance.OnDisabled(true);
            }
        }
    }
}
