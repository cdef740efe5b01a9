/*
 * Forwards a Wi-Fi control test message. Run only logs, and Send passes the caller's JSON string
 * to the flow session unchanged.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class TransferTestWiFiControlCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public TransferTestWiFiControlCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        /// <summary>
        /// The caller must supply a complete, already serialized message.
        /// </summary>
        internal static async Task Send(string jsonString)
        {
            LogManager.Instance.Write("");

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }
    }
}
