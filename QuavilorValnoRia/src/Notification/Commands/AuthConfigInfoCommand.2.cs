/*
 * Carries authentication capability settings between devices: Run only writes an empty log line,
 * while the static Send packs seven values (gear, biometric and dynamic-lock availability, the
 * gear popup flag, and gear and local identifiers) into one JSON string and broadcasts it with
 * DeviceType.All.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class AuthConfigInfoCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public AuthConfigInfoCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
        }

        /// <summary>
        /// Arguments pass to ToAuthConfigInfoJsonString in the same order they arrive, so callers
        /// must keep this parameter order.
        /// </summary>
        public static async Task Send(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable,
            bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            LogManager.Instance.Write("");
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToAuthConfigInfoJsonString(isGearAvailable, gearMacAddress,
                isBioAuthAvailable, isDynamicLockAvailable, isGearPopupNeed, localDeviceId, localMacAddress), "", DeviceType.All);
        }
    }
}
