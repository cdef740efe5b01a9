/*
 * Builds and parses the JSON messages exchanged with the connected phone. Each message holds a
 * command name as text, an optional body of typed sections, a free-text result and a protocol
 * version that the constructor sets to 11. Every static builder here creates a fresh message,
 * fills only the fields its command needs and passes it to ToJsonString, so anything it leaves
 * unset keeps its default. GetFlowCommandType turns received command text back into the enum. The
 * socket server messages choose their layout from the phone's protocol version and share one
 * helper that names the server type.
 */
using System;
using System.Runtime.Serialization;
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public sealed partial class FlowMessage
    {
        public FlowMessage()
        {
            // Every message built here carries 11, whatever the connected phone's version.
            this.ProtocolVersion = 11;
        }

        /// <summary>
        /// Holds the enum member's name as text, for example "RecvHandshakeCommand";
        /// GetFlowCommandType parses it back.
        /// </summary>
        [DataMember(Name = "CMD")]
        public string Cmd { get; set; }

        [DataMember(Name = "BODY")]
        public FlowMessageBody Body { get; set; }

        [DataMember(Name = "RESULT")]
        public string Result { get; set; }

        [DataMember(Name = "VERSION")]
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// Get Command type enumerated value.
        /// </summary>
        /// <returns>Command type enumerated value.</returns>
        public FlowCommandType GetFlowCommandType()
        {
            // TryParse overwrites this starting value and sets the enum's zero value on failure.
            // The overload is case-sensitive, so a null command, an unknown name or a name that
            // differs only in letter case fails and is logged. A numeric string such as "3" parses
            // even if no member has that value.
            FlowCommandType result = FlowCommandType.None;

            bool isValidCommand = Enum.TryParse(this.Cmd, out result);
            if (isValidCommand == false)
            {
                LogManager.Instance.Write("(TryParse: " + isValidCommand + ")", "GetFlowCommandType");
            }

            return result;
        }

        public static FlowMessage FromJsonString(string jsonString)
        {
            return JsonDataSerializer.Deserialize<FlowMessage>(jsonString);
        }

        public static string ToJsonString(FlowMessage flowMsg)
        {
            return JsonDataSerializer.Serialize<FlowMessage>(flowMsg);
        }

        /// <summary>
        /// Bare handshake with no body; the overload below sends the same command with auth and
        /// device sections.
        /// </summary>
        public static string ToHandshakeJsonString()
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvHandshakeCommand.ToString();

            return ToJsonString(message);
        }

        /// <summary>
        /// The mirroring section has its own version field, fixed at 2 and separate from the
        /// message's protocol version of 11.
        /// </summary>
        public static string ToMirroringJsonString(string cmdType, string hostName, int mainPortNum)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvMirroringControlCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.MirroringInfo = new MirroringInfoDataContract();
            message.Body.MirroringInfo.CmdType = cmdType;
            message.Body.MirroringInfo.HostName = hostName;
            message.Body.MirroringInfo.MainPortNum = mainPortNum;
            message.Body.MirroringInfo.Version = 2;

            return ToJsonString(message);
        }

        /// <summary>
        /// Same fields as ToAuthConfigInfoJsonString but under the handshake command.
        /// localMacAddress fills both the auth section and the remote-device section.
        /// </summary>
        public static string ToHandshakeJsonString(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvHandshakeCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.AuthConfigInfo = new AuthConfigInfoDataContract();
            message.Body.AuthConfigInfo.MacAddress = localMacAddress;
            message.Body.AuthConfigInfo.IsGearAvailable = isGearAvailable;
            message.Body.AuthConfigInfo.GearMACAddress = gearMacAddress;
            message.Body.AuthConfigInfo.IsBioAuthAvailable = isBioAuthAvailable;
            message.Body.AuthConfigInfo.IsDynamicLockAvailable = isDynamicLockAvailable;
            message.Body.AuthConfigInfo.IsGearPopupNeed = isGearPopupNeed;
            message.Body.RemoteDevice = new RemoteDeviceDataContract();
            message.Body.RemoteDevice.DeviceId = localDeviceId;
            message.Body.RemoteDevice.MacAddress = localMacAddress;

            return ToJsonString(message);
        }

        /// <summary>
        /// Duplicates the handshake overload's body under the auth config command, so a change to
        /// one body needs the same change in the other.
        /// </summary>
        public static string ToAuthConfigInfoJsonString(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvAuthConfigInfoCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.AuthConfigInfo = new AuthConfigInfoDataContract();
            message.Body.AuthConfigInfo.MacAddress = localMacAddress;
            message.Body.AuthConfigInfo.IsGearAvailable = isGearAvailable;
            message.Body.AuthConfigInfo.GearMACAddress = gearMacAddress;
            message.Body.AuthConfigInfo.IsBioAuthAvailable = isBioAuthAvailable;
            message.Body.AuthConfigInfo.IsDynamicLockAvailable = isDynamicLockAvailable;
            message.Body.AuthConfigInfo.IsGearPopupNeed = isGearPopupNeed;
            message.Body.RemoteDevice = new RemoteDeviceDataContract();
            message.Body.RemoteDevice.DeviceId = localDeviceId;
            message.Body.RemoteDevice.MacAddress = localMacAddress;

            return ToJsonString(message);
        }

        public static string ToReplyJsonString(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag, long ticks = 0)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvReplyCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.Notification = new NotificationDataContract();
            message.Body.Notification.PackageName = packageName;
            // The flow key is looked up from tag, not from key.
            message.Body.Notification.FlowKey = FlowKeyManager.Instance.GetFlowKey(tag);
            // Carriage returns become line feeds, so "a\r\nb" is sent as "a\n\nb"; text must not
            // be null, because Replace is called on it.
            message.Body.Notification.Text = text.Replace("\r", "\n");
            message.Body.Notification.PhoneNumber = phoneNumber != null ? phoneNumber : null;
            message.Body.Notification.MsgId = msgId != null ? msgId : null;
            // Stays 0 unless the caller passes ticks.
            message.Body.Notification.Ticks = ticks;
            message.Body.Notification.Group = group != null ? group : null;
            message.Body.Notification.Tag = tag != null ? tag : null;

            return ToJsonString(message);
        }

        /// <summary>
        /// Empty body; the caller's result string is the only payload, under the alarm command.
        /// </summary>
        public static string ToAlarmJsonString(string result)
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvAlarmCommand.ToString(),
                Body = new FlowMessageBody(),
                Result = result
            });
        }

        /// <summary>
        /// Same shape as the alarm message, under the call command.
        /// </summary>
        public static string ToCallJsonString(string result)
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvCallCommand.ToString(),
                Body = new FlowMessageBody(),
                Result = result
            });
        }

        public static string ToHotspotJsonString(bool enable, bool forceConnect = true)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvHotspotControlCommand.ToString();
            message.Body = new FlowMessageBody();
            // With enable true and forceConnect false the result becomes "CheckPassword";
            // otherwise it is "ENABLE" or "DISABLE". forceConnect has no effect when disabling.
            message.Result = enable ? "ENABLE" : "DISABLE";
            if (enable && forceConnect == false)
            {
                message.Result = "CheckPassword";
            }

            return ToJsonString(message);
        }

        /// <summary>
        /// The body's notification section carries only Key, which names the notification to
        /// remove.
        /// </summary>
        public static string ToRemoveJsonString(string key)
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvRemoveNotificationCommand.ToString();
            message.Body = new FlowMessageBody();
            message.Body.Notification = new NotificationDataContract();
            message.Body.Notification.Key = key;

            return ToJsonString(message);
        }

        /// <summary>
        /// Same command as ToRemoveJsonString, but the body has no notification section.
        /// </summary>
        public static string ToRemoveAllJsonString()
        {
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvRemoveNotificationCommand.ToString();
            message.Body = new FlowMessageBody();

            return ToJsonString(message);
        }

        /// <summary>
        /// No body; the flag goes into Result as bool.ToString text, "True" or "False".
        /// </summary>
        public static string ToTransferTestWiFiControlCommandJsonString(bool turnOn)
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvTransferTestWiFiControlCommand.ToString(),
                Result = turnOn.ToString()
            });
        }

        /// <summary>
        /// Result joins the two values with a comma, so msgId 42 and fileType "jpg" give "42,jpg".
        /// </summary>
        public static string ToTransferPhoneToPCTestCommandJsonString(long msgId, string fileType)
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvTransferPhoneToPCTestCommand.ToString(),
                Result = msgId.ToString() + "," + fileType
            });
        }

        /// <summary>
        /// Empty body; the command name alone carries the request.
        /// </summary>
        public static string ToWidiStartMemberJsonString()
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvWidiStartMemberCommand.ToString(),
                Body = new FlowMessageBody()
            });
        }

        /// <summary>
        /// Counterpart of the start message, also with an empty body.
        /// </summary>
        public static string ToWidiStopMemberJsonString()
        {
            return ToJsonString(new FlowMessage()
            {
                Cmd = FlowCommandType.RecvWidiStopMemberCommand.ToString(),
                Body = new FlowMessageBody()
            });
        }

        public static string ToSocketServerOpenedJsonString(Data.SocketServerType type, string address, int port)
        {
            FlowMessage message = new FlowMessage()
            {
                Body = new FlowMessageBody(),
                Cmd = FlowCommandType.RecvSocketServerOpenedCommand.ToString()
            };

            // Phones at protocol 10 or later get a structured socket-server section with type,
            // address and port; older phones get everything packed into Result.
            if(ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion >= 10)
            {
                message.Body.SocketServerInfo = new SocketServerInfoDataContract();

                // A type outside the three named ones leaves Type null.
                message.Body.SocketServerInfo.Type = GetSocketServerTypeString(type);

                LogManager.Instance.Write(message.Body.SocketServerInfo.Type, "ToSocketServerOpenedJsonString");

                message.Body.SocketServerInfo.Address = address;
                message.Body.SocketServerInfo.Port = port;
            }
            else
            {
                // Older layout, which never sends port: FileShare sends address alone, the
                // connection check sends an empty string, Clipboard sends "clipboard;" followed by
                // address, and any other type leaves the empty string.
                string portAndTypes = string.Empty;
                switch (type)
                {
                    case Data.SocketServerType.FileShare:
                        portAndTypes = address;
                        break;
                    case Data.SocketServerType.FileShareConnectionCheck:
                        portAndTypes = "";
                        break;
                    case Data.SocketServerType.Clipboard:
                        portAndTypes = "clipboard;" + address;
                        break;
                }

                LogManager.Instance.Write(portAndTypes, "ToSocketServerOpenedJsonString");

                message.Result = portAndTypes;
            }

            return ToJsonString(message);
        }

        /// <summary>
        /// Tells the phone that the socket server of this type gave up waiting for its connection.
        /// </summary>
        public static string ToSocketServerConnectionFailedJsonString(Data.SocketServerType type)
        {
            // Fills only the type, so the address stays null and the port stays 0, whatever the
            // phone's protocol version.
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvSocketServerConnectionFailedCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.SocketServerInfo = new SocketServerInfoDataContract();
            msg.Body.SocketServerInfo.Type = GetSocketServerTypeString(type);
            return ToJsonString(msg);
        }

        /// <summary>
        /// The phone's name of a socket server type; null for any other type.
        /// </summary>
        private static string GetSocketServerTypeString(Data.SocketServerType type)
        {
            switch (type)
            {
                case Data.SocketServerType.FileShare:
                    return "FILE_SHARE";
                case Data.SocketServerType.FileShareConnectionCheck:
                    return "FILE_SHARE_CONNECTION_CHECK";
                case Data.SocketServerType.Clipboard:
                    return "CLIPBOARD";
            }
            return null;
        }
    }
}
