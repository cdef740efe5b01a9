/*
 * Wraps a dynamic-lock message; Run writes an empty log entry and reads nothing from the message.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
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
            LogManager.Instance.Write("");
        }
    }
}
