/*
 * Clipboard messages from the phone arrive in Run, which passes their type, data and file list to
 * ClipboardManager. Clipboard state goes the other way through three Send overloads. Each overload
 * builds a FlowMessage named RecvClipdataSyncCommand, sets a ClipboardSyncDataContract as the
 * body's Clipboard member, serializes the message to JSON and sends it through FlowSessionManager.
 * The overloads differ only in which contract constructor they call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Carries clipboard content between phone and desktop in both directions.
    /// </summary>
    public class ClipdataSyncCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public ClipdataSyncCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");

            // The contract's Type, ClipData and FileList are read here and passed on exactly as
            // received.
            var dataConract = Message.Body.Clipboard;

            // The wire type is an int cast straight to ClipboardType; an unknown value is passed
            // on unchecked.
            await ClipboardManager.Instance.ProcessReceivedClipboardData((ClipboardType)dataConract.Type, dataConract.ClipData, dataConract.FileList);
        }

        /// <summary>
        /// Sends only the sync on/off flag, with no clipboard data.
        /// </summary>
        public static async Task Send(bool isSync)
        {
            LogManager.Instance.Write("");
            FlowMessage message = new FlowMessage();
            // The command name is the enum member's name turned into a string, so renaming that
            // member changes the name sent on the wire.
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            // A new body is created for each message, and only its Clipboard member is set.
            message.Body = new FlowMessageBody();

            ClipboardSyncDataContract clipboardSyncDataContract = new ClipboardSyncDataContract(isSync);

            message.Body.Clipboard = clipboardSyncDataContract;

            string jsonString = FlowMessage.ToJsonString(message);

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }

        /// <summary>
        /// Sends text-like clipboard content with no file list.
        /// </summary>
        public static async Task Send(ClipboardType type, string clipData)
        {
            LogManager.Instance.Write("");
            FlowMessage message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            message.Body = new FlowMessageBody();

            // The enum is cast to int for the contract, which is the reverse of the cast that Run
            // applies on receipt.
            ClipboardSyncDataContract clipboardSyncDataContract = new ClipboardSyncDataContract((int)type, clipData);

            message.Body.Clipboard = clipboardSyncDataContract;

            string jsonString = FlowMessage.ToJsonString(message);

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }

        /// <summary>
        /// Sends clipboard content together with a file list.
        /// </summary>
        public static async Task Send(ClipboardType type, string clipData, List<FileDataContract> fileList)
        {
            LogManager.Instance.Write("");
            FlowMessage message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvClipdataSyncCommand.ToString();
            message.Body = new FlowMessageBody();

            // The file list goes into the contract as given and is serialized together with the
            // rest of the message.
            ClipboardSyncDataContract clipboardSyncDataContract = new ClipboardSyncDataContract((int)type, clipData, fileList);

            message.Body.Clipboard = clipboardSyncDataContract;

            string jsonString = FlowMessage.ToJsonString(message);

            // Because the send is awaited, the caller's task finishes only after the task from
            // SendJsonString does.
            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }
    }
}
