/*
 * Handles a received delete-enrollment message by deregistering this PC's companion device entry,
 * clearing the stored authenticated device, notifying the session manager and stopping the
 * notification session.
 */
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class RecvDeleteEnrollmentCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public RecvDeleteEnrollmentCommand(FlowMessage message)
        {
            Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            var deviceList = RegistrationManager.FindCompanionDevices();
            // The lookup must happen before AuthenticatedDevice is cleared below, because its
            // DeviceId is the match key; a null list or no match leaves device null.
            var device = deviceList?.FirstOrDefault(x => x.DeviceId == AuthenticationLocalSettings.AuthenticatedDevice?.DeviceId);
            RegistrationManager.DeregisterDevice(device);
            AuthenticationLocalSettings.AuthenticatedDevice = null;

            FlowSessionManager.Instance.OnDeleteEnrollmentReceived();
            await FlowSessionManager.Instance.StopNotificationSession();
        }
    }
}
