/*
 * Handles a stop-owner flow message by tearing down the shared Wi-Fi Direct connector. The reason
 * passed to Deinitialize depends on the message Result: "CANT_TURN_ON" gives
 * FailedTurnOnWiFiFromPhone, and any other value, null included, gives
 * WidiStopOwnerCommandReceived.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStopOwnerCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }
        private const string CantTurnOnWiFiFromPhoneString = "CANT_TURN_ON";

        public WidiStopOwnerCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();

            // String equality is ordinal and case-sensitive, so "cant_turn_on" takes the else
            // branch.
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
