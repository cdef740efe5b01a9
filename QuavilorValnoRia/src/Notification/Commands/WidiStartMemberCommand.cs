/*
 * Sends the Widi start-member message, whose JSON comes from
 * FlowMessage.ToWidiStartMemberJsonString, on the shared flow session. Run is empty, so receiving
 * this command has no local effect.
 */
using Quavilor.Foundation.Diagnostics;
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
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToWidiStartMemberJsonString());
        }
    }
}
