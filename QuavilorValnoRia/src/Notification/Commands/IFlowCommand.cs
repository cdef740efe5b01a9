/*
 * A command that holds a FlowMessage and runs asynchronously through Run.
 */
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Commands
{
    internal interface IFlowCommand
    {
        FlowMessage Message { get; set; }

        Task Run();
    }
}
