using System.Collections.Generic;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.Tests.Notification
{
    /// <summary>The commands the phone sends, as a test gives them.</summary>
    internal static class PhoneCommands
    {
        /// <summary>A 1x1 PNG, base64.</summary>
        public const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>A chat message notification; its group is the last part of the key.</summary>
        public static FlowMessage Notification(string key, string flowKey, string text, long ticks, bool hasSound = true, bool withParts = false, bool isReplyEnable = true)
        {
            // Only the fields a test varies are parameters. Package, title and number are fixed,
            // so tests tell messages apart by key, flow key and ticks.
            var notification = new NotificationDataContract
            {
                Type = 1, // Message
                Key = key,
                FlowKey = flowKey,
                PackageName = "com.example.messaging",
                ApplicationName = "Messages",
                Title = "Alice",
                Text = text,
                PhoneNumber = "+100200300",
                MsgId = "m-" + ticks,
                Ticks = ticks,
                IsReplyEnable = isReplyEnable,
                IsChat = true,
                HasSound = hasSound,
                HasVibrate = hasSound,
            };
            // Icon and parts are sent only when asked for. Tests read parts[0] as the stored PNG
            // file and parts[1] as the caption, so this order must be kept.
            if (withParts)
            {
                notification.Icon = Png;
                notification.IconHashCode = 1234;
                notification.IsMMS = true;
                notification.MMSContents = new List<MMSContentsDataContract>
                {
                    new MMSContentsDataContract { Type = "image/png", FileName = "photo.png", String = Png, HashCode = 5678 },
                    new MMSContentsDataContract { Type = "text/plain", FileName = "text", String = "caption" },
                };
            }
            // Cmd must match the command name exactly; ProtocolTests shows that a different letter
            // case is refused.
            return new FlowMessage { Cmd = "RecvDeviceNotificationEventCommand", Body = new FlowMessageBody { Notification = notification } };
        }

        /// <summary>
        /// Time and date are fixed; only name and status vary.
        /// </summary>
        public static FlowMessage Alarm(string name, string status)
        {
            return new FlowMessage
            {
                Cmd = "RecvAlarmCommand",
                Body = new FlowMessageBody { Alarm = new AlarmDataContract { Name = name, Time = "07:30", Date = "Mon", Status = status } },
            };
        }

        public static FlowMessage Call(string name, string number, string state)
        {
            return new FlowMessage
            {
                Cmd = "RecvCallCommand",
                Body = new FlowMessageBody { Call = new CallDataContract { Name = name, Number = number, CallState = state, UserIconBase64 = Png } },
            };
        }

        /// <summary>
        /// The phone names a failed reply only by its flow key and the ticks the reply was sent
        /// with.
        /// </summary>
        public static FlowMessage ReplyFailed(string flowKey, long ticks)
        {
            return new FlowMessage
            {
                Cmd = "RecvReplyFailedCommand",
                Body = new FlowMessageBody { Notification = new NotificationDataContract { FlowKey = flowKey, Ticks = ticks, IsReplyFailed = true } },
            };
        }

        /// <summary>
        /// Removal carries only ticks, so it matches the notification that was sent with the same
        /// ticks.
        /// </summary>
        public static FlowMessage RemoveNotification(long ticks)
        {
            return new FlowMessage
            {
                Cmd = "RecvRemoveNotificationCommand",
                Body = new FlowMessageBody { Notification = new NotificationDataContract { Ticks = ticks } },
            };
        }
    }
}
