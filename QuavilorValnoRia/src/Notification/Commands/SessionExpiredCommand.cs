/*
 * Ends the local side of an expired session. It clears the stored authenticated device, then stops
 * the notification session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SessionExpiredCommand : IFlowCommand
    {
        public Notification.DataContracts.FlowMessage Message { get; set; }

        public SessionExpiredCommand(Notification.DataContracts.FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();

            // Once cleared, code that reads AuthenticatedDevice.DeviceType, such as
            // NotificationCommand's analytics logging, needs a fresh authentication first.
            AuthenticationLocalSettings.AuthenticatedDevice = null;

            FlowSessionManager.Instance.StopNotificationSession();
        }
    }
}
