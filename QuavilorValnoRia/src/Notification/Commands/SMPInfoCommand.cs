/*
 * Accepts an SMP info message and only writes a log entry. The message content is not read.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SMPInfoCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SMPInfoCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
        }
    }
}
