/*
 * Turns one incoming JSON message into a FlowMessage and routes it, by the command type the
 * message reports, to a dedicated handler object. Parsing happens at construction and all work in
 * Run, so callers construct first and then await Run. Run logs a header with the protocol version
 * and command name, checks the version asynchronously, then creates one handler for the message,
 * passes it the same Message reference, and awaits that handler's Run. The message is the only
 * state the handlers receive from this class.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.Data.Json;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Parses one JSON message from the phone and dispatches it to the handler for its command
    /// type.
    /// </summary>
    public class FlowCommand : IFlowCommand
    {
        /// <summary>
        /// Run reads this property when it is called, so a message assigned after a failed parse is
        /// still dispatched normally.
        /// </summary>
        public FlowMessage Message { get; set; }

        /// <summary>
        /// A deserialization error is logged and swallowed, leaving Message null; Run then throws
        /// on its first access to Message.
        /// </summary>
        public FlowCommand(string json)
        {
            // Only the deserialization sits inside the try, so only parse failures are caught
            // here.
            try
            {
                Message = JsonDataSerializer.Deserialize<FlowMessage>(json);
            }
            catch (System.Exception ex)
            {
                // Only the exception text is logged, not the stack trace or the input JSON, so the
                // log shows why parsing failed but not which message caused it.
                LogManager.Instance.Write("Constructor Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Completes once the chosen handler finishes; there is no result value, so a handler
        /// failure reaches the caller only as an exception from the returned task.
        /// </summary>
        public async Task Run()
        {
            // The blank line and the row of equals signs bracket each message in the log. The
            // closing row at the end is also skipped when a handler throws, because the exception
            // leaves Run before that point.
            LogManager.Instance.WriteMessage("");
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("[FlowCommand][Run]");
            // Version and command are logged before the version check, so a dropped message still
            // leaves a record of what arrived.
            LogManager.Instance.WriteMessage($" └ VERSION: {Message.ProtocolVersion}");
            LogManager.Instance.WriteMessage($" └ CMD: {Message.Cmd}");

            // Messages with an unsupported protocol version are dropped before dispatch, and the
            // closing log separator is skipped.
            if (!(await ValnoRiaVersion.IsAvailableProtocolVersion(Message.ProtocolVersion)))
            {
                return;
            }

            // Each handler is awaited, so messages handled by one FlowCommand run one after
            // another; an exception in a handler propagates to the caller.
            switch (Message.GetFlowCommandType())
            {
                // Each case creates a fresh handler for this one message. A FlowCommandType with
                // no case here falls through to default, so nothing runs for it except the header
                // and closing logs.
                case FlowCommandType.RecvDeviceNotificationEventCommand:
                    {
                        NotificationCommand command = new NotificationCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvAlarmCommand:
                    {
                        AlarmCommand command = new AlarmCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvCallCommand:
                    {
                        
                        CallCommand command = new CallCommand(Message);
                        await command.Run();
                        break;
                    }
                // Like every other case, the handler gets the same FlowMessage reference that was
                // parsed in the constructor.
                case FlowCommandType.RecvHandshakeCommand:
                    {
                        HandshakeCommand command = new HandshakeCommand(Message);
                        await command.Run();

                        break;
                    }
                case FlowCommandType.RecvSessionExpiredCommand:
                    {
                        SessionExpiredCommand command = new SessionExpiredCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvHotspotControlCommand:
                    {
                        HotspotControlCommand command = new HotspotControlCommand(Message);
                        await command.Run();

                        break;
                    }
                // HotspotInfoCommand does nothing when the message body or its hotspot section is
                // null, so this case changes no state for such messages.
                case FlowCommandType.RecvHotspotInfoCommand:
                    {
                        HotspotInfoCommand command = new HotspotInfoCommand(Message);
                        await command.Run();

                        break;
                    }
                case FlowCommandType.RecvTransferTestWiFiControlCommand:
                    {
                        TransferTestWiFiControlCommand command = new TransferTestWiFiControlCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvRemoveNotificationCommand:
                    {
                        RemoveNotificationCommand command = new RemoveNotificationCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvReplyFailedCommand:
                    {
                        ReplyFailedCommand command = new ReplyFailedCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvWidiStartOwnerCommand:
                    {
                        WidiStartOwnerCommand command = new WidiStartOwnerCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvWidiStopOwnerCommand:
                    {
                        WidiStopOwnerCommand command = new WidiStopOwnerCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvWidiStatusChangedCommand:
                    {
                        WidiStatusChangedCommand command = new WidiStatusChangedCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvDynamicLockCommand:
                    {
                        DynamicLockCommand command = new DynamicLockCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvShareStartCommand:
                    {
                        ShareStartCommand command = new ShareStartCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvShareStopCommand:
                    {
                        ShareStopCommand command = new ShareStopCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvSocketTransferStartCommand:
                    {
                        SocketTransferStartCommand command = new SocketTransferStartCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvSocketTransferCompletedCommand:
                    {
                        SocketTransferCompletedCommand command = new SocketTransferCompletedCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvHdmiInfoCommand:
                    {
                        HdmiInfoCommand command = new HdmiInfoCommand(Message);
                        await command.Run();
                        break;
                    }
                // Here the handler class keeps the Recv prefix of its enum member, unlike the
                // names used in the other cases.
                case FlowCommandType.RecvDeleteEnrollmentCommand:
                    {
                        RecvDeleteEnrollmentCommand command = new RecvDeleteEnrollmentCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvClipdataSyncCommand:
                    {
                        ClipdataSyncCommand command = new ClipdataSyncCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvDragStartCommand:
                    {
                        DragStartCommand command = new DragStartCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvMirroringControlCommand:
                    {
                        MirroringControlCommand command = new MirroringControlCommand(Message);
                        await command.Run();
                        break;
                    }
                case FlowCommandType.RecvSMPInfoCommand:
                    {
                        // As in the other cases, an exception from this handler's Run skips the
                        // break and the closing separator and reaches the caller.
                        SMPInfoCommand command = new SMPInfoCommand(Message);
                        await command.Run();
                        break;
                    }
                // Unknown or unmapped command types are ignored silently.
                default:
                    break;
            }
            // Every case, including default, reaches this line when its handler returns normally,
            // so ignored command types still get a closing separator.
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("");
        }
    }
}
