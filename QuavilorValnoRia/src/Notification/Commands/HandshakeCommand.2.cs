/*
 * Runs the handshake with the phone under a three-second response timeout. Send clears
 * IsResponseReceived, restarts the timer and sends the handshake JSON to the target phone. When
 * the phone's handshake arrives, Run sets the flag, cancels the timer, records the protocol
 * version, hotspot and HDMI state, and refreshes session info. If the timer fires before any
 * response, the authenticated device is cleared and the notification session is stopped.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Security.Cryptography.Core;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Configuration;
using Windows.System.Threading;
using Quavilor.ValnoRia.Version;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class HandshakeCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }
        /// <summary>
        /// Static and shared by Send, Run and the timer callback, so only one pending handshake is
        /// tracked at a time.
        /// </summary>
        private static bool IsResponseReceived { get; set; }

        public HandshakeCommand(FlowMessage message)
        {
            this.Message = message;
            
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            // The phone's version, for the features gated on it.
            VersionChecker.Instance.SetTargetDeviceNotificationVersion(Message.ProtocolVersion);
            // Set before the timer is stopped, so a callback that has already started sees the
            // response as received.
            IsResponseReceived = true;
            StopResponseCheckTimer();

            // Body and its Hotspot and Hdmi parts may be absent; each is applied only when
            // present.
            if (Message.Body != null && Message.Body.Hotspot != null)
            {
                HotspotControlManager.Instance.SetStatus(Message.Body.Hotspot.HotspotStatus, Message.Body.Hotspot.HotspotSupport);
            }

            if (Message.Body != null && Message.Body.Hdmi != null)
            {
                MirroringManager.Instance.IsHdmiConnected = Message.Body.Hdmi.IsConnected;
            }

            FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
        }

        public static async Task Send(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string targetMac, string localDeviceId, string localMacAddress)
        {
            LogManager.Instance.Write("");
            IsResponseReceived = false;
            // The timer starts before sending, so the three seconds include the send itself.
            StartResponseCheckTimer();

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToHandshakeJsonString(isGearAvailable, gearMacAddress, isBioAuthAvailable, isDynamicLockAvailable, isGearPopupNeed, localDeviceId, localMacAddress), targetMac, DeviceType.Phone);
        }

        private static ThreadPoolTimer _checkResponseTimer;

        private static void StartResponseCheckTimer()
        {
            // Cancelling any earlier timer first means a repeated Send restarts the window instead
            // of leaving two timers running.
            StopResponseCheckTimer();

            _checkResponseTimer = ThreadPoolTimer.CreateTimer(async (timer) =>
            {
                LogManager.Instance.Write("IsResponseReceived = " + IsResponseReceived);
                if (!IsResponseReceived)
                {
                    // The authenticated device is cleared before the session stops.
                    AuthenticationLocalSettings.AuthenticatedDevice = null;
                    await FlowSessionManager.Instance.StopNotificationSession();
                }

            }, TimeSpan.FromSeconds(3));
        }

        private static void StopResponseCheckTimer()
        {
            if (_checkResponseTimer != null)
            {
                _checkResponseTimer.Cancel();
                _checkResponseTimer = null;
            }
        }
    }
}
