/*
 * Handles a received enrollment deletion by clearing the stored authenticated device,
 * unregistering the first phone-type companion device found for the user and app, and telling
 * FlowSessionManager about the deletion. Whether or not a phone was found, it then stops the
 * notification session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class RecvDeleteEnrollmentCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public RecvDeleteEnrollmentCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");

            // The stored authenticated device is cleared before any lookup, so it stays cleared
            // even if finding or unregistering the device throws.
            AuthenticationLocalSettings.AuthenticatedDevice = null;

            IEnumerable<CompanionDeviceInfo> CompanionDevices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
            // Only the first phone-type match is unregistered; any further phone entries stay
            // registered.
            CompanionDeviceInfo TargetCompanionDeviceInfo = CompanionDevices.FirstOrDefault(x => x.Configuration.DeviceType == DeviceType.Phone);
            if (TargetCompanionDeviceInfo != null)
            {
                await RegistrationManager.UnregisterDeviceAsync(TargetCompanionDeviceInfo);
                FlowSessionManager.Instance.OnDeleteEnrollmentReceived();
            }
            // Runs on both paths, so the session stops even when no phone device was registered.
            await FlowSessionManager.Instance.StopNotificationSession();
        }
    }
}
