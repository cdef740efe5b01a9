/*
 * Carries mirroring control between PC and phone. Run forwards the phone's MirroringInfo to
 * OnServerOpened subscribers. Send picks the local host name to advertise from the connection type
 * and sends it with the upper-cased command name and the main port.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class MirroringControlCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public MirroringControlCommand(FlowMessage message)
        {
            this.Message = message;
        }

        /// <summary>
        /// Static, so subscribers are shared across all instances and receive the body's
        /// MirroringInfo unchanged.
        /// </summary>
        public static event EventHandler<MirroringInfoDataContract> OnServerOpened;

        public async Task Run()
        {
            LogManager.Instance.Write("");
            var message = Message.Body.MirroringInfo;
            OnServerOpened?.Invoke(this, message);
        }

        public static async Task Send(MirroringCommand mirroringCommand, int mainPortNum)
        {
            LogManager.Instance.Write($"ValnoRiaConnectionType : {ValnoRiaSettings.ValnoRiaConnectionType}");
            string localFriendlyName = string.Empty;

            // Bluetooth advertises the Wi-Fi Direct host name; WiFi advertises the authenticated
            // device's LocalAddress, or an empty string when none is authenticated; any other type
            // falls to the loopback address.
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
            {
                localFriendlyName = WiFiDirectConnector.Instance.LocalHostName;
                LogManager.Instance.Write($"Sending my local host name because it's bluetooth = {localFriendlyName}");
            }
            else if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
            {
                if (AuthenticationLocalSettings.AuthenticatedDevice != null)
                {
                    localFriendlyName = AuthenticationLocalSettings.AuthenticatedDevice.LocalAddress;
                    LogManager.Instance.Write($"Sending my local host name because it's authenticated = {localFriendlyName}");
                }
            }
            else
            {
                localFriendlyName = "127.0.0.1";
                LogManager.Instance.Write($"Sending my local host name because it's usb = {localFriendlyName}");
            }

            // The command is sent as its enum name in upper case, so a member named Start is sent
            // as START.
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToMirroringJsonString(mirroringCommand.ToString().ToUpper(), localFriendlyName, mainPortNum));
        }
    }
}
