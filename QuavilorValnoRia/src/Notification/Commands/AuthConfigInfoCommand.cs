/*
 * Sends the local authentication configuration to the connected device as JSON through the shared
 * session manager. The configuration covers gear availability and address, biometric and dynamic
 * lock availability, the popup flag, and the local device id and MAC. Run does nothing on a
 * received message but write a log entry.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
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
            LogManager.Instance.Write();
        }

        public async static Task Send(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            LogManager.Instance.Write();
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToAuthConfigInfoJsonString(isGearAvailable, gearMacAddress, isBioAuthAvailable, isDynamicLockAvailable, isGearPopupNeed, localDeviceId, localMacAddress));
        }
    }
}
