/*
 * Runs the handshake with the connected device and enforces its timeout. Send clears
 * IsResponseReceived, starts a five-second one-shot timer, and sends the handshake JSON to the
 * given target MAC. When the reply arrives, Run checks the protocol version, sets the flag and
 * cancels the timer. It then applies hotspot and HDMI status, refreshes session info, and starts
 * clipboard service and analytics logging. If the timer fires with no reply recorded, the
 * authenticated device is cleared and the notification session is stopped. The flag and timer are
 * static, so one pending handshake is tracked at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Version;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class HandshakeCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }
        /// <summary>
        /// Static flag shared between Send, Run and the timer callback; false means a handshake is
        /// still waiting for its reply.
        /// </summary>
        public static bool IsResponseReceived { get; set; }

        private static ThreadPoolTimer _checkResponseTimer;

        public HandshakeCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();
            VersionChecker.Instance.SetTargetDeviceNotificationVersion(this.Message.ProtocolVersion);

            // An unsupported version returns before the flag is set, so the pending timer still
            // fires and stops the session.
            if (!await VersionChecker.Instance.IsAvailableNotificationVersion())
            {
                return;
            }

            // The flag is set before the timer is cancelled, so a callback that has already
            // started sees true and leaves the session alone.
            HandshakeCommand.IsResponseReceived = true;
            StopResponseCheckTimer();

            //
            // update hotspot status from android
            //
            if (this.Message.Body != null && this.Message.Body.Hotspot != null)
            {
                HotspotControlManager.Instance.SetStatus(this.Message.Body.Hotspot.HotspotStatus,
                            this.Message.Body.Hotspot.HotspotSupport);
            }

            //
            // update hdmi connection status
            //
            if (this.Message.Body != null && this.Message.Body.Hdmi != null)
            {
                MirroringManager.Instance.IsHdmiConnected = this.Message.Body.Hdmi.IsConnected;
            }

            FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);

            await OnHandshakeReceived();
        }

        public async static Task Send(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string targetMac, string localDeviceId, string localMacAddress)
        {
            LogManager.Instance.Write();
            // The flag is cleared and the timer started before sending, so a fast reply that sets
            // the flag cannot be overwritten afterwards.
            HandshakeCommand.IsResponseReceived = false;
            StartResponseCheckTimer();
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToHandshakeJsonString(isGearAvailable, gearMacAddress, isBioAuthAvailable, isDynamicLockAvailable, isGearPopupNeed, localDeviceId, localMacAddress), targetMac);
        }

        private static void StartResponseCheckTimer()
        {
            // Cancelling any earlier timer first makes a repeated Send restart the five-second
            // window instead of leaving two timers running.
            StopResponseCheckTimer();

            // The callback runs on a thread pool thread once, five seconds after creation, unless
            // StopResponseCheckTimer cancels it first.
            _checkResponseTimer = ThreadPoolTimer.CreateTimer(async (c) =>
            {
                LogManager.Instance.Write("IsResponseReceived = " + HandshakeCommand.IsResponseReceived.ToString());
                if (!HandshakeCommand.IsResponseReceived)
                {
                    AuthenticationLocalSettings.AuthenticatedDevice = null;
                    await FlowSessionManager.Instance.StopNotificationSession();
                }
            }, TimeSpan.FromSeconds(5));
        }

        private static void StopResponseCheckTimer()
        {
            if (_checkResponseTimer != null)
            {
                _checkResponseTimer.Cancel();
                _checkResponseTimer = null;
            }
        }

        private async Task OnHandshakeReceived()
        {
            await this.SetClipboardStatus();
            this.LogHandshake();
        }

        private async Task SetClipboardStatus()
        {
            // Finds the companion device whose id matches the authenticated device; with no
            // authenticated device the ?. yields null and the lookup compares against null.
            var targetDevice = RegistrationManager.FindCompanionDevices().FirstOrDefault(x => x.DeviceId == AuthenticationLocalSettings.AuthenticatedDevice?.DeviceId);
            if (targetDevice != null && targetDevice.Settings.IsClipboardOn)
            {
                // for notification in backend
                await AppServiceManager.RunClipboardService(true);
            }
        }

        private void LogHandshake()
        {
            if (AuthenticationLocalSettings.AuthenticatedDevice == null)
            {
                return;
            }

            // Logs the handshake with the authenticated device's type as its integer value;
            // skipped above when no device is authenticated.
            ValnoRiaAnalytics.Log(new HandshakeEventLog().AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }
    }
}
