/*
 * Converts Wi-Fi Direct status in both directions. Run turns a received status string into a
 * WiFiDirectStatus and passes it to the connector. Send builds a FlowMessage with the
 * RecvWidiStatusChangedCommand command name, a status string and a group name, then sends its JSON
 * to the phone. The two private mappers are inverses over the four named statuses. An unknown
 * string maps to None, and None maps to an empty string.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStatusChangedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public WidiStatusChangedCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            // A message without Body or WiDiStatus throws NullReferenceException here.
            WiFiDirectConnector.Instance.OnStatusChanged(ToWiFiDirectStatus(Message.Body.WiDiStatus.Status));
        }

        public static async Task Send(WiFiDirectStatus status, string groupName)
        {
            LogManager.Instance.Write();

            var requestMessage = new FlowMessage();
            // The command name is the enum member's name text.
            requestMessage.Cmd = FlowCommandType.RecvWidiStatusChangedCommand.ToString();
            requestMessage.Body = new FlowMessageBody();
            requestMessage.Body.WiDiStatus = new WiDiStatusDataContract();
            requestMessage.Body.WiDiStatus.Status = ToStatusString(status);
            requestMessage.Body.WiDiStatus.GroupName = groupName;

            // The serialized message is sent with an empty second argument and addressed to
            // DeviceType.Phone.
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(requestMessage), "", DeviceType.Phone);
        }

        private WiFiDirectStatus ToWiFiDirectStatus(string result)
        {
            WiFiDirectStatus status = WiFiDirectStatus.None;
            // The match is exact and case-sensitive, so "widi_connected" or a null status yields
            // None.
            switch (result)
            {
                case "DISCOVER_STARTED":
                    status = WiFiDirectStatus.DiscoverStarted;
                    break;
                case "WIDI_CONNECTED":
                    status = WiFiDirectStatus.Connected;
                    break;
                case "WIDI_CONNECTION_FAILED":
                    status = WiFiDirectStatus.ConnectionFailed;
                    break;
                case "WIDI_CONNECTION_CLOSED":
                    status = WiFiDirectStatus.ConnectionClosed;
                    break;
            }

            return status;
        }

        private static string ToStatusString(WiFiDirectStatus status)
        {
            string str = string.Empty;
            // None, or any value not listed, yields an empty string in the outgoing message.
            switch (status)
            {
                case WiFiDirectStatus.DiscoverStarted:
                    str = "DISCOVER_STARTED";
                    break;
                case WiFiDirectStatus.Connected:
                    str = "WIDI_CONNECTED";
                    break;
                case WiFiDirectStatus.ConnectionFailed:
                    str = "WIDI_CONNECTION_FAILED";
                    break;
                case WiFiDirectStatus.ConnectionClosed:
                    str = "WIDI_CONNECTION_CLOSED";
                    break;
            }

            return str;
        }
    }
}
