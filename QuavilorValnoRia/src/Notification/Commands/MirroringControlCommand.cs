/*
 * Carries screen-mirroring messages in both directions. Run passes the received mirroring info to
 * whoever subscribed to the static OnServerOpened event. Send builds an outgoing mirroring request
 * that names this machine's address, chosen from the current connection type, and the main port.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class MirroringControlCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        /// <summary>
        /// Static, so handlers are shared by every instance and stay attached until they are
        /// removed.
        /// </summary>
        public static event EventHandler<MirroringInfoDataContract> OnServerOpened;

        public MirroringControlCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write();

            // Body is read without a null check, so the message must carry a body.
            MirroringInfoDataContract info = Message.Body.MirroringInfo;

            OnServerOpened?.Invoke(this, info);
        }

        public static async Task Send(MirroringCommand mirroringCommand, int mainPortNum)
        {
            LogManager.Instance.Write("ValnoRiaConnectionType : " + ValnoRiaSettings.ValnoRiaConnectionType);
            // Stays empty on WiFi when no authenticated device is stored, and the empty address is
            // still sent.
            string addr = string.Empty;
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
            {
                addr = WiFiDirectConnector.Instance.LocalHostName;

                LogManager.Instance.Write("Sending my local host name because it's bluetooth = " + addr);
            }
            else if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
            {
                if (AuthenticationLocalSettings.AuthenticatedDevice != null)
                {
                    addr = AuthenticationLocalSettings.AuthenticatedDevice.LocalAddress;
                    LogManager.Instance.Write("Sending my local host name because it's authenticated = " + addr);
                }
            }
            else
            {
                // Any connection type other than Bluetooth or WiFi uses the loopback address.
                addr = "127.0.0.1";
                LogManager.Instance.Write("Sending my local host name because it's usb = " + addr);
            }

            // The command name is the enum member's name upper-cased, for example a member Start
            // becomes "START".
            await FlowSessionManager.Instance.SendJsonString(
                FlowMessage.ToMirroringJsonString(mirroringCommand.ToString().ToUpper(), addr, mainPortNum));
        }
    }
}
