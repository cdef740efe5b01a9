/*
 * Translates Wi-Fi Direct status between the WiFiDirectStatus enum and the fixed strings carried
 * in flow messages. Run reads the status string from the received WiDiStatus section, maps it to
 * an enum value and reports it through WiFiDirectConnector.TriggerWiFiDirectStatusChanged. Send
 * maps an enum value to its string, adds the group name and sends the message as
 * RecvWidiStatusChangedCommand. The two mapping methods must stay inverse for the four named
 * statuses, or a round trip would change the status.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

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
            LogManager.Instance.Write("");
            // Only the status string is used on receipt; the GroupName in the same section is not
            // passed on. Body and WiDiStatus must be non-null, or this line throws.
            WiFiDirectConnector.Instance.TriggerWiFiDirectStatusChanged(ToWiFiDirectStatus(Message.Body.WiDiStatus.Status));
        }

        public static async Task Send(WiFiDirectStatus status, string groupName)
        {
            LogManager.Instance.Write("");

            FlowMessage message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvWidiStatusChangedCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.WiDiStatus = new WiDiStatusDataContract();
            message.Body.WiDiStatus.Status = ToStatusString(status);
            message.Body.WiDiStatus.GroupName = groupName;
            var result = FlowMessage.ToJsonString(message);
            await FlowSessionManager.Instance.SendJsonString(result);
        }

        /// <summary>
        /// Unknown, null or differently cased strings match no case and yield
        /// WiFiDirectStatus.None. For example, "widi_connected" gives None, because a string switch
        /// compares case-sensitively.
        /// </summary>
        private WiFiDirectStatus ToWiFiDirectStatus(string result)
        {
            WiFiDirectStatus status = WiFiDirectStatus.None;

            switch (result)
            {
                case "DISCOVER_STARTED":
                    {
                        status = WiFiDirectStatus.DiscoverStarted;
                        break;
                    }
                case "WIDI_CONNECTED":
                    {
                        status = WiFiDirectStatus.Connected;
                        break;
                    }
                case "WIDI_CONNECTION_FAILED":
                    {
                        status = WiFiDirectStatus.ConnectionFailed;
                        break;
                    }
                case "WIDI_CONNECTION_CLOSED":
                    {
                        status = WiFiDirectStatus.ConnectionClosed;
                        break;
                    }
            }
            return status;
        }

        /// <summary>
        /// Any enum value other than the four listed, including None, maps to an empty string, so
        /// sending None puts an empty status into the message.
        /// </summary>
        private static string ToStatusString(WiFiDirectStatus status)
        {
            string result = string.Empty;

            switch (status)
            {
                case WiFiDirectStatus.DiscoverStarted:
                    {
                        result = "DISCOVER_STARTED";
                        break;
                    }
                case WiFiDirectStatus.Connected:
                    {
                        result = "WIDI_CONNECTED";
                        break;
                    }
                case WiFiDirectStatus.ConnectionFailed:
                    {
                        result = "WIDI_CONNECTION_FAILED";
                        break;
                    }
                case WiFiDirectStatus.ConnectionClosed:
                    {
                        result = "WIDI_CONNECTION_CLOSED";
                        break;
                    }
            }

            return result;
        }
    }
}
