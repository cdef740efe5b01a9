/*
 * Handles an incoming flow message whose Result carries a MAC address. The address is logged and
 * stored in the shared AppServiceManager.PhoneWifiDirectMacAddress value. The connector is then
 * notified through OnMacReceived.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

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
            LogManager.Instance.Write($"MAC Address :{Message.Result}");
            // The address is stored before OnMacReceived runs, so code reached from that call
            // reads the new value.
            AppServiceManager.PhoneWifiDirectMacAddress = Message.Result;

            WiFiDirectConnector.Instance.OnMacReceived(Message.Result);
        }
    }
}
