using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Receiving this command only writes a log line. Send tells the phone that the connected socket of the given type is being closed.
    /// </summary>
    public class SocketConnectionClosedCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SocketConnectionClosedCommand(FlowMessage message)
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

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToSocketConnectionClosedJsonString(type));
        }
    }
}
