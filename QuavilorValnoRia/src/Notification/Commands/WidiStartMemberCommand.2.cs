/*
 * Asks the phone to start a member role. Send sends a prebuilt JSON message, and Run does nothing.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStartMemberCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public WidiStartMemberCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
        }

        public static async Task Send()
        {
            LogManager.Instance.Write("");
            // The whole message comes from FlowMessage, so Send takes no arguments.
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToWidiStartMemberJsonString());
        }
    }
}
