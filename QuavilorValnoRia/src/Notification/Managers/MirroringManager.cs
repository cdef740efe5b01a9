/*
 * Holds one shared, lazily created instance with an HDMI-connection flag that callers set and
 * read, and forwards each mirroring command with its port number to MirroringControlCommand.Send.
 */
using Quavilor.ValnoRia.Notification.Commands;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public class MirroringManager
    {
        static MirroringManager _instance;
        public static MirroringManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MirroringManager();
                }
                return _instance;
            }
        }

        public bool IsHdmiConnected { get; set; }

        /// <summary>
        /// Completes when MirroringControlCommand.Send completes, and any exception from that call
        /// reaches the caller through the await.
        /// </summary>
        public async Task SendMirroringCommand(MirroringCommand cmd, int mainPortNum)
        {
            await MirroringControlCommand.Send(cmd, mainPortNum);
        }
    }
}
