/*
 * Handles a session-expired message. Run clears the stored authenticated device and then stops the
 * notification session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class SessionExpiredCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public SessionExpiredCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            AuthenticationLocalSettings.AuthenticatedDevice = null;
            FlowSessionManager.Instance.StopNotificationSession();
        }
    }
}
