/*
 * Handles a received dynamic lock message only by writing a log entry; no lock state is changed
 * here.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class DynamicLockCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public DynamicLockCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            // Quavilor Flow can't activate Dynamic Lock.
            LogManager.Instance.Write();
        }
    }
}
