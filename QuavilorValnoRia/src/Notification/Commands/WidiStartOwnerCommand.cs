/*
 * Handles a received Widi start-owner message by taking the MAC address from the message Result
 * and starting a Wi-Fi Direct connection to it through the WiFiDirectConnector singleton.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStartOwnerCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public WidiStartOwnerCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            var result = Message.Result;

            // A null or empty Result only logs and returns, so no connection attempt is made.
            if (string.IsNullOrEmpty(result))
            {
                LogManager.Instance.Write("MAC in null");
                return;
            }

            LogManager.Instance.Write($"MAC Address :{result}");
            WiFiDirectConnector.Instance.StartWiFiDirectConnection(result);
        }
    }
}
