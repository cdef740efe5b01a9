/*
 * Wraps the register-notification-alarm message: Run only logs on receipt, while the static Send
 * builds the JSON with FlowMessage and pushes it through the shared FlowSessionManager session.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class RegisterNotificationAlarmCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public RegisterNotificationAlarmCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        public static async Task Send(string flowKey, string packageName, bool isAlarmOff)
        {
            LogManager.Instance.Write("");
            // isAlarmOff is passed through unchanged into the JSON builder together with the flow
            // key and package name.
            var registerNotificationAlarmMessage = FlowMessage.ToRegisterNotificationAlarmJsonString(flowKey, packageName, isAlarmOff);
            await FlowSessionManager.Instance.SendJsonString(registerNotificationAlarmMessage);
        }

    }
}
