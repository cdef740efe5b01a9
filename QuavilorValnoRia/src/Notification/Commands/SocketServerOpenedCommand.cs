/*
 * Flow command for the socket-server-opened message. Run only writes an empty log line. The static
 * Send builds the JSON with FlowMessage.ToSocketServerOpenedJsonString from the server type,
 * address and port, then sends it on the shared flow session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SocketServerOpenedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SocketServerOpenedCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        public static async Task Send(SocketServerType type, string address, int port)
        {
            LogManager.Instance.Write("");

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToSocketServerOpenedJsonString(type, address, port));
        }
    }
}
