/*
 * Announces an opened socket server to the phone. Send serializes the server type, address and
 * port and sends them. Run only writes a log line.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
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

        /// <summary>
        /// An incoming message of this type is logged and otherwise ignored.
        /// </summary>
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
