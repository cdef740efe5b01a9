/*
 * Sends a phone-to-PC transfer test request. Only the file type goes into the message, in its
 * Result field. Run only logs.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class TransferPhoneToPCTestCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public TransferPhoneToPCTestCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        internal static async Task Send(string id, string fileType, int count)
        {
            LogManager.Instance.Write("");

            // The message has no Body; the command name and Result are its only content.
            string jsonString = FlowMessage.ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvTransferPhoneToPCTestCommand.ToString(),
                Result = fileType
            });

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }
    }
}
