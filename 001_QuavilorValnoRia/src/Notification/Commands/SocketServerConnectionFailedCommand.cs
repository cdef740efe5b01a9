using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Receiving this command only writes a log line. Send tells the phone that the socket server of the given type closed before the phone connected.
    /// </summary>
    public class SocketServerConnectionFailedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SocketServerConnectionFailedCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        public static async Task Send(SocketServerType type)
        {
            LogManager.Instance.Write(type.ToString());

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToSocketServerConnectionFailedJsonString(type));
        }
    }
}
