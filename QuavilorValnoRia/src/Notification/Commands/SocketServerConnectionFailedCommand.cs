using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Send tells the phone that the socket server of the given type closed before the phone connected.
    /// </summary>
    public static class SocketServerConnectionFailedCommand
    {
        public static async Task Send(SocketServerType type)
        {
            LogManager.Instance.Write(type.ToString());

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToSocketServerConnectionFailedJsonString(type));
        }
    }
}
