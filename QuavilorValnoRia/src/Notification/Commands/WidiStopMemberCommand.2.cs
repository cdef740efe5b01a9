/*
 * Receiving this command does nothing. The static Send sends the fixed JSON from
 * FlowMessage.ToWidiStopMemberJsonString to the phone through the shared flow session.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class WidiStopMemberCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public WidiStopMemberCommand(FlowMessage message)
        {
            Message = message;
        }

        /// <summary>
        /// The received message is kept in Message but never read, and the task completes at once.
        /// </summary>
        public async Task Run()
        {
            // Do nothing
        }

        public static async Task Send()
        {
            LogManager.Instance.Write();
            // The empty second argument and the Phone target match the other Wi-Fi Direct send
            // calls.
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToWidiStopMemberJsonString(), "", DeviceType.Phone);
        }
    }
}
