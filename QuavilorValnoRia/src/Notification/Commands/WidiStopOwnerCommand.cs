/*
 * Handles a received Widi stop-owner message by tearing down the Wi-Fi Direct connection through
 * WiFiDirectConnector.Deinitialize, with a disconnect reason chosen from the message Result.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using System;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStopOwnerCommand : IFlowCommand
    {
        private const string CantTurnOnWiFiFromPhoneString = "CANT_TURN_ON";
        public FlowMessage Message { get; set; }

        public WidiStopOwnerCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");

            // Only an exact, case-sensitive match with "CANT_TURN_ON" gives
            // FailedTurnOnWiFiFromPhone. A null, empty or any other Result is reported as
            // WidiStopOwnerCommandReceived.
            if (Message.Result == CantTurnOnWiFiFromPhoneString)
            {
                await WiFiDirectConnector.Instance.Deinitialize(WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone);
            }
            else
            {
                await WiFiDirectConnector.Instance.Deinitialize(WiFiDirectDisconnectReason.WidiStopOwnerCommandReceived);
            }
        }
    }
}
