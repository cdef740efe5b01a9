/*
 * Entry point for each incoming JSON message. The constructor deserializes the text into a
 * FlowMessage. Run logs the protocol version and command name, picks a handler class by the
 * message's command type, and awaits that handler's Run with the same message. Each handler object
 * is created for one message only; state that must outlive a message lives in the singletons and
 * static members the handlers use. A command type with no case falls through the switch and only
 * produces the two log frames.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Wraps one raw JSON message and sends it to the matching handler.
    /// </summary>
    public class FlowCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        /// <summary>
        /// Deserialization errors are caught and only the exception message is logged, so the
        /// constructor does not throw on malformed JSON; Message then keeps its default value.
        /// </summary>
        public FlowCommand(string json)
        {
            try
            {
                this.Message = JsonDataSerializer.Deserialize<FlowMessage>(json);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Constructor Exception: " + e.Message);
            }
        }

        public async Task Run()
        {
            LogManager.Instance.WriteMessage("");
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("[FlowCommand][Run]");
            LogManager.Instance.WriteMessage(string.Format(" └ VERSION: {0}", this.Message.ProtocolVersion));
            LogManager.Instance.WriteMessage(" └ CMD: " + this.Message.Cmd);

            // Maps each received command type to its handler; each handler is awaited before the
            // next log line, so one message is fully handled before Run returns.
            switch (Message.GetFlowCommandType())
            {
                case FlowCommandType.RecvDeviceNotificationEventCommand:
                    var notificationCommand = new NotificationCommand(Message);
                    await notificationCommand.Run();
                    break;
                case FlowCommandType.RecvAlarmCommand:
                    var alarmCommand = new AlarmCommand(Message);
                    await alarmCommand.Run();
                    break;
                case FlowCommandType.RecvCallCommand:
                    var callCommand = new CallCommand(Message);
                    await callCommand.Run();
                    break;
                // A handshake reply; its handler sets the flag that the five-second timer started
                // by HandshakeCommand.Send checks, and applies hotspot and HDMI state.
                case FlowCommandType.RecvHandshakeCommand:
                    var handshakeCommand = new HandshakeCommand(Message);
                    await handshakeCommand.Run();
                    break;
                case FlowCommandType.RecvSessionExpiredCommand:
                    var sessionExpiredCommand = new SessionExpiredCommand(Message);
                    await sessionExpiredCommand.Run();
                    break;
                case FlowCommandType.RecvHotspotControlCommand:
                    var hotspotControlCommand = new HotspotControlCommand(Message);
                    await hotspotControlCommand.Run();
                    break;
                case FlowCommandType.RecvHotspotInfoCommand:
                    var hotspotInfoCommand = new HotspotInfoCommand(Message);
                    await hotspotInfoCommand.Run();
                    break;
                case FlowCommandType.RecvTransferTestWiFiControlCommand:
                    var transferTestWiFiControlCommand = new TransferTestWiFiControlCommand(Message);
                    await transferTestWiFiControlCommand.Run();
                    break;
                case FlowCommandType.RecvRemoveNotificationCommand:
                    var removeNotificationCommand = new RemoveNotificationCommand(Message);
                    await removeNotificationCommand.Run();
                    break;
                case FlowCommandType.RecvReplyFailedCommand:
                    var replyFailedCommand = new ReplyFailedCommand(Message);
                    await replyFailedCommand.Run();
                    break;
                case FlowCommandType.RecvWidiStartOwnerCommand:
                    var widiStartOwnerCommand = new WidiStartOwnerCommand(Message);
                    await widiStartOwnerCommand.Run();
                    break;
                case FlowCommandType.RecvWidiStopOwnerCommand:
                    var widiStopOwnerCommand = new WidiStopOwnerCommand(Message);
                    await widiStopOwnerCommand.Run();
                    break;
                case FlowCommandType.RecvWidiStatusChangedCommand:
                    var widiStatusChangedCommand = new WidiStatusChangedCommand(Message);
                    await widiStatusChangedCommand.Run();
                    break;
                case FlowCommandType.RecvDynamicLockCommand:
                    var dynamicLockCommand = new DynamicLockCommand(Message);
                    await dynamicLockCommand.Run();
                    break;
                case FlowCommandType.RecvShareStartCommand:
                    var shareStartCommand = new ShareStartCommand(Message);
                    await shareStartCommand.Run();
                    break;
                case FlowCommandType.RecvShareStopCommand:
                    var shareStopCommand = new ShareStopCommand(Message);
                    await shareStopCommand.Run();
                    break;
                case FlowCommandType.RecvSocketTransferStartCommand:
                    var socketTransferStartCommand = new SocketTransferStartCommand(Message);
                    await socketTransferStartCommand.Run();
                    break;
                case FlowCommandType.RecvSocketTransferCompletedCommand:
                    var socketTransferCompletedCommand = new SocketTransferCompletedCommand(Message);
                    await socketTransferCompletedCommand.Run();
                    break;
                // HDMI updates outside a handshake go through HdmiInfoCommand, which sets the same
                // IsHdmiConnected flag that HandshakeCommand.Run sets.
                case FlowCommandType.RecvHdmiInfoCommand:
                    var hdmiInfoCommand = new HdmiInfoCommand(Message);
                    await hdmiInfoCommand.Run();
                    break;
                case FlowCommandType.RecvDeleteEnrollmentCommand:
                    var recvDeleteEnrollmentCommand = new RecvDeleteEnrollmentCommand(Message);
                    await recvDeleteEnrollmentCommand.Run();
                    break;
                // Clipboard data goes to ClipboardManager through ClipdataSyncCommand, and drag
                // starts go to ShareManager through DragStartCommand.
                case FlowCommandType.RecvClipdataSyncCommand:
                    var clipdataSyncCommand = new ClipdataSyncCommand(Message);
                    await clipdataSyncCommand.Run();
                    break;
                case FlowCommandType.RecvDragStartCommand:
                    var dragStartCommand = new DragStartCommand(Message);
                    await dragStartCommand.Run();
                    break;
                case FlowCommandType.RecvMirroringControlCommand:
                    var mirroringControlCommand = new MirroringControlCommand(Message);
                    await mirroringControlCommand.Run();
                    break;
                case FlowCommandType.RecvSMPInfoCommand:
                    var smpInfoCommand = new SMPInfoCommand(Message);
                    await smpInfoCommand.Run();
                    break;
            }
            // The closing frame is written only after the handler returns; if a handler throws,
            // the exception leaves Run and this frame is not written.
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("");
        }
    }
}
