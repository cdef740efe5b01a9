using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Version;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    /// <summary>
    /// Envelope for every command exchanged with the phone. CMD holds a FlowCommandType member
    /// name, BODY holds at most a few filled sub-contracts, and RESULT carries short string
    /// payloads for commands that need no body.
    /// </summary>
    [DataContract]
    public sealed class FlowMessage
    {
        /// <summary>
        /// Every message built through this constructor is stamped with the PC protocol version, so
        /// the To...JsonString builders never set VERSION themselves.
        /// </summary>
        public FlowMessage()
        {
            this.ProtocolVersion = VersionChecker.Instance.GetPCNotificationVersion();
        }

        [DataMember(Name = "CMD")]
        public string Cmd { get; set; }

        [DataMember(Name = "BODY")]
        public FlowMessageBody Body { get; set; }

        [DataMember(Name = "RESULT")]
        public string Result { get; set; }

        [DataMember(Name = "VERSION")]
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// Maps CMD back to the enum. Enum.TryParse is case-sensitive and fails on null or unknown
        /// names. On failure it leaves the enum's zero value, not whatever type held before. A
        /// numeric string parses even when no member has that value.
        /// </summary>
        public FlowCommandType GetFlowCommandType()
        {
            FlowCommandType type = FlowCommandType.None;
            bool parsed = System.Enum.TryParse(this.Cmd, out type);
            if (!parsed)
            {
                LogManager.Instance.Write("(TryParse: " + parsed + ")");
            }
            return type;
        }

        public static FlowMessage FromJsonString(string jsonString)
        {
            return Quavilor.Data.Json.JsonDataSerializer.Deserialize<FlowMessage>(jsonString);
        }

        public static string ToJsonString(FlowMessage flowMsg)
        {
            return Quavilor.Data.Json.JsonDataSerializer.Serialize<FlowMessage>(flowMsg);
        }

        /// <summary>
        /// Bare handshake: only CMD is set, and Body stays null.
        /// </summary>
        public static string ToHandshakeJsonString()
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvHandshakeCommand.ToString(),
            });
        }

        /// <summary>
        /// The mirroring version comes from SmartViewVersion. It is separate from the envelope's
        /// ProtocolVersion, so the two can differ.
        /// </summary>
        public static string ToMirroringJsonString(string cmdType, string hostName, int mainPortNum)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvMirroringControlCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.MirroringInfo = new MirroringInfoDataContract();
            msg.Body.MirroringInfo.CmdType = cmdType;
            msg.Body.MirroringInfo.HostName = hostName;
            msg.Body.MirroringInfo.MainPortNum = mainPortNum;
            msg.Body.MirroringInfo.Version = SmartViewVersion.Create().GetPCVersion();
            return ToJsonString(msg);
        }

        /// <summary>
        /// Carries the same payload as ToAuthConfigInfoJsonString and differs only in CMD. Keep the
        /// two field lists in step.
        /// </summary>
        public static string ToHandshakeJsonString(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvHandshakeCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.AuthConfigInfo = new AuthConfigInfoDataContract();
            // The local MAC address goes into both AuthConfigInfo and RemoteDevice. Here
            // RemoteDevice describes this PC, not the phone.
            msg.Body.AuthConfigInfo.MacAddress = localMacAddress;
            msg.Body.AuthConfigInfo.IsGearAvailable = isGearAvailable;
            msg.Body.AuthConfigInfo.GearMACAddress = gearMacAddress;
            msg.Body.AuthConfigInfo.IsBioAuthAvailable = isBioAuthAvailable;
            msg.Body.AuthConfigInfo.IsDynamicLockAvailable = isDynamicLockAvailable;
            msg.Body.AuthConfigInfo.IsGearPopupNeed = isGearPopupNeed;
            msg.Body.RemoteDevice = new RemoteDeviceDataContract();
            msg.Body.RemoteDevice.DeviceId = localDeviceId;
            msg.Body.RemoteDevice.MacAddress = localMacAddress;
            return ToJsonString(msg);
        }

        /// <summary>
        /// Mirror of the handshake builder under RecvAuthConfigInfoCommand. A field added to one
        /// should be added to the other.
        /// </summary>
        public static string ToAuthConfigInfoJsonString(bool isGearAvailable, string gearMacAddress, bool isBioAuthAvailable, bool isDynamicLockAvailable, bool isGearPopupNeed, string localDeviceId, string localMacAddress)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvAuthConfigInfoCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.AuthConfigInfo = new AuthConfigInfoDataContract();
            msg.Body.AuthConfigInfo.MacAddress = localMacAddress;
            msg.Body.AuthConfigInfo.IsGearAvailable = isGearAvailable;
            msg.Body.AuthConfigInfo.GearMACAddress = gearMacAddress;
            msg.Body.AuthConfigInfo.IsBioAuthAvailable = isBioAuthAvailable;
            msg.Body.AuthConfigInfo.IsDynamicLockAvailable = isDynamicLockAvailable;
            msg.Body.AuthConfigInfo.IsGearPopupNeed = isGearPopupNeed;
            msg.Body.RemoteDevice = new RemoteDeviceDataContract();
            msg.Body.RemoteDevice.DeviceId = localDeviceId;
            msg.Body.RemoteDevice.MacAddress = localMacAddress;
            return ToJsonString(msg);
        }

        /// <summary>
        /// notificationReplyMessage and its Content must be non-null, or this throws
        /// NullReferenceException. ticks defaults to 0 when the caller has no timestamp.
        /// </summary>
        public static string ToReplyJsonString(NotificationReplyMessage notificationReplyMessage, long ticks = 0)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvReplyCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.Notification = new NotificationDataContract();
            msg.Body.Notification.PackageName = notificationReplyMessage.PackageName;
            // The flow key is looked up from the reply's Tag, and Tag itself is also sent.
            msg.Body.Notification.FlowKey = FlowKeyManager.Instance.GetFlowKey(notificationReplyMessage.Tag);
            // Each CR becomes LF, so a CRLF pair turns into two line feeds. For example, "a\r\nb"
            // is sent as "a\n\nb".
            msg.Body.Notification.Text = notificationReplyMessage.Content.Replace("\r", "\n");
            msg.Body.Notification.PhoneNumber = notificationReplyMessage.PhoneNumber;
            msg.Body.Notification.MsgId = notificationReplyMessage.MsgId;
            msg.Body.Notification.Ticks = ticks;
            msg.Body.Notification.Group = notificationReplyMessage.Group;
            msg.Body.Notification.Tag = notificationReplyMessage.Tag;
            return ToJsonString(msg);
        }

        /// <summary>
        /// The empty Body is sent as an object with no members, because every FlowMessageBody
        /// member omits null. The alarm outcome travels in RESULT.
        /// </summary>
        public static string ToAlarmJsonString(string result)
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvAlarmCommand.ToString(),
                Body = new FlowMessageBody(),
                Result = result,
            });
        }

        /// <summary>
        /// Same shape as the alarm message: an empty body, with the outcome in RESULT.
        /// </summary>
        public static string ToCallJsonString(string result)
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvCallCommand.ToString(),
                Body = new FlowMessageBody(),
                Result = result,
            });
        }

        /// <summary>
        /// RESULT is DISABLE whenever enable is false, whatever forceConnect is. With enable true
        /// it is ENABLE when forceConnect is true and CheckPassword when it is false.
        /// </summary>
        public static string ToHotspotJsonString(bool enable, bool forceConnect = true)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvHotspotControlCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Result = enable ? "ENABLE" : "DISABLE";
            if (enable && !forceConnect)
            {
                msg.Result = "CheckPassword";
            }
            return ToJsonString(msg);
        }

        /// <summary>
        /// Sends the per-app alarm setting keyed by flow key and package name.
        /// </summary>
        public static string ToRegisterNotificationAlarmJsonString(string flowKey, string packageName, bool isAlarmOff)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvRegisterNotificationAlarmCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.Notification = new NotificationDataContract();
            msg.Body.Notification.FlowKey = flowKey;
            msg.Body.Notification.PackageName = packageName;
            msg.Body.Notification.IsAlarmOff = isAlarmOff;
            return ToJsonString(msg);
        }

        /// <summary>
        /// Removes a single notification identified by its key.
        /// </summary>
        public static string ToRemoveJsonString(string key)
        {
            FlowMessage msg = new FlowMessage();
            msg.Cmd = FlowCommandType.RecvRemoveNotificationCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.Notification = new NotificationDataContract();
            msg.Body.Notification.Key = key;
            return ToJsonString(msg);
        }

        /// <summary>
        /// Uses the same command as ToRemoveJsonString. It differs only in that notificationData is
        /// left out of the body, because Notification stays null and is not emitted.
        /// </summary>
        public static string ToRemoveAllJsonString()
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvRemoveNotificationCommand.ToString(),
                Body = new FlowMessageBody(),
            });
        }

        /// <summary>
        /// No Body is set. bool.ToString gives "True" or "False" with a capital first letter.
        /// </summary>
        public static string ToTransferTestWiFiControlCommandJsonString(bool turnOn)
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvTransferTestWiFiControlCommand.ToString(),
                Result = turnOn.ToString(),
            });
        }
        /// <summary>
        /// RESULT is "msgId,fileType". For example, msgId 42 and fileType "jpg" give "42,jpg". A
        /// comma inside fileType would be indistinguishable from the separator.
        /// </summary>
        public static string ToTransferPhoneToPCTestCommandJsonString(long msgId, string fileType)
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvTransferPhoneToPCTestCommand.ToString(),
                Result = msgId.ToString() + "," + fileType,
            });
        }

        public static string ToWidiStartMemberJsonString()
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvWidiStartMemberCommand.ToString(),
                Body = new FlowMessageBody(),
            });
        }

        public static string ToWidiStopMemberJsonString()
        {
            return ToJsonString(new FlowMessage
            {
                Cmd = FlowCommandType.RecvWidiStopMemberCommand.ToString(),
                Body = new FlowMessageBody(),
            });
        }

        /// <summary>
        /// Devices at notification version 10 or higher get a structured socketServerInfoData with
        /// type, address and port. Older devices get a single RESULT string and never receive the
        /// port.
        /// </summary>
        public static string ToSocketServerOpenedJsonString(SocketServerType type, string address, int port)
        {
            FlowMessage msg = new FlowMessage();
            msg.Body = new FlowMessageBody();
            msg.Cmd = FlowCommandType.RecvSocketServerOpenedCommand.ToString();

            if (VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(10))
            {
                msg.Body.SocketServerInfo = new SocketServerInfoDataContract();

                // A SocketServerType not listed here leaves Type null, and the null is both logged
                // and sent.
                switch (type)
                {
                    case SocketServerType.FileShare:
                        msg.Body.SocketServerInfo.Type = "FILE_SHARE";
                        break;
                    case SocketServerType.FileShareConnectionCheck:
                        msg.Body.SocketServerInfo.Type = "FILE_SHARE_CONNECTION_CHECK";
                        break;
                    case SocketServerType.Clipboard:
                        msg.Body.SocketServerInfo.Type = "CLIPBOARD";
                        break;
                }
                LogManager.Instance.Write(msg.Body.SocketServerInfo.Type);
                msg.Body.SocketServerInfo.Address = address;
                msg.Body.SocketServerInfo.Port = port;
            }
            else
            {
                string result = string.Empty;

                // Old format: FileShare sends the bare address, Clipboard sends "clipboard;"
                // followed by the address, and FileShareConnectionCheck sends an empty string. An
                // unlisted type also ends up as an empty string.
                switch (type)
                {
                    case SocketServerType.FileShare:
                        result = address;
                        break;
                    case SocketServerType.FileShareConnectionCheck:
                        result = "";
                        break;
                    case SocketServerType.Clipboard:
                        result = "clipboard;" + address;
                        break;
                }

                LogManager.Instance.Write(result);

                msg.Result = result;
            }

            return ToJsonString(msg);
        }
    }

    /// <summary>
    /// Union of every possible payload. Each member has EmitDefaultValue = false, so only the
    /// sub-objects a builder assigns appear in the JSON. Absence of a key can therefore carry
    /// meaning, as in ToRemoveAllJsonString.
    /// </summary>
    [DataContract]
    public class FlowMessageBody
    {
        [DataMember(Name = "callData", EmitDefaultValue = false)]
        public CallDataContract Call { get; set; }

        [DataMember(Name = "alarmData", EmitDefaultValue = false)]
        public AlarmDataContract Alarm { get; set; }

        [DataMember(Name = "transferInfoData", EmitDefaultValue = false)]
        public TransferDataContract Transfer { get; set; }

        /// <summary>
        /// Shares its type with SocketTransferCompleted. The two are told apart only by their JSON
        /// keys.
        /// </summary>
        [DataMember(Name = "transferCompletedData", EmitDefaultValue = false)]
        public TransferCompletedDataContract TransferCompleted { get; set; }

        [DataMember(Name = "hotspotInfoData", EmitDefaultValue = false)]
        public HotspotDataContract Hotspot { get; set; }

        [DataMember(Name = "notificationData", EmitDefaultValue = false)]
        public NotificationDataContract Notification { get; set; }

        [DataMember(Name = "authConfigInfoData", EmitDefaultValue = false)]
        public AuthConfigInfoDataContract AuthConfigInfo { get; set; }

        [DataMember(Name = "mirroringInfoData", EmitDefaultValue = false)]
        public MirroringInfoDataContract MirroringInfo { get; set; }

        [DataMember(Name = "shareContentsDataList", EmitDefaultValue = false)]
        public List<ShareContentsDataContract> ShareContentsList { get; set; }

        [DataMember(Name = "socketTransferCompletedData", EmitDefaultValue = false)]
        public TransferCompletedDataContract SocketTransferCompleted { get; set; }

        [DataMember(Name = "socketTransferStartData", EmitDefaultValue = false)]
        public TransferStartDataContract SocketTransferStart { get; set; }

        [DataMember(Name = "widiStatusInfoData", EmitDefaultValue = false)]
        public WiDiStatusDataContract WiDiStatus { get; set; }

        [DataMember(Name = "hdmiInfoData", EmitDefaultValue = false)]
        public HdmiDataContract Hdmi { get; set; }

        [DataMember(Name = "clipboardSyncData", EmitDefaultValue = false)]
        public ClipboardSyncDataContract Clipboard { get; set; }

        [DataMember(Name = "dragStartData", EmitDefaultValue = false)]
        public DragStartDataContract DragStart { get; set; }

        [DataMember(Name = "remoteDeviceData", EmitDefaultValue = false)]
        public RemoteDeviceDataContract RemoteDevice { get; set; }

        [DataMember(Name = "socketServerInfoData", EmitDefaultValue = false)]
        public SocketServerInfoDataContract SocketServerInfo { get; set; }

        [DataMember(Name = "smpInfoData", EmitDefaultValue = false)]
        public SMPInfoDataContract SMP { get; set; }
    }

    [DataContract]
    public class HdmiDataContract
    {
        [DataMember(Name = "isConnected")]
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Keys here are upper case, unlike the camelCase keys of the other body contracts.
    /// </summary>
    [DataContract]
    public class HotspotDataContract
    {
        [DataMember(Name = "RESULT")]
        public string Result { get; set; }

        [DataMember(Name = "HOTSPOT_SUPPORT")]
        public string HotspotSupport { get; set; }

        [DataMember(Name = "HOTSPOT_STATUS")]
        public string HotspotStatus { get; set; }

        [DataMember(Name = "HOTSPOT_SSID")]
        public string HotSpotSSID { get; set; }

        [DataMember(Name = "HOTSPOT_PW")]
        public string HotSpotPassword { get; set; }

        [DataMember(Name = "HOTSPOT_MAC_ADDR")]
        public string HotSpotMacAddr { get; set; }
    }

    /// <summary>
    /// Describes one MMS part. HashCode is an int and is sent as is.
    /// </summary>
    [DataContract]
    public class MMSContentsDataContract
    {
        [DataMember(Name = "mContentsString")]
        public string String { get; set; }

        [DataMember(Name = "mContentsType")]
        public string Type { get; set; }

        [DataMember(Name = "mContentsFileName")]
        public string FileName { get; set; }

        [DataMember(Name = "mContentsHashCode")]
        public int HashCode { get; set; }
    }

    /// <summary>
    /// No member opts out of default values. Unset fields are still written, for example type 0,
    /// ticks 0 and null strings in a remove message.
    /// </summary>
    [DataContract]
    public class NotificationDataContract
    {
        [DataMember(Name = "type")]
        public int Type { get; set; }

        [DataMember(Name = "flowKey")]
        public string FlowKey { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "packageName")]
        public string PackageName { get; set; }

        [DataMember(Name = "applicationName")]
        public string ApplicationName { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "sender")]
        public string Sender { get; set; }

        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "phoneNumber")]
        public string PhoneNumber { get; set; }

        [DataMember(Name = "ticks")]
        public long Ticks { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        [DataMember(Name = "isReplyEnable")]
        public bool IsReplyEnable { get; set; }

        [DataMember(Name = "isChat")]
        public bool IsChat { get; set; }

        [DataMember(Name = "isReceived")]
        public bool IsReceived { get; set; }

        [DataMember(Name = "notificationColor")]
        public int NotificationColor { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        [DataMember(Name = "attachImage")]
        public string AttachImage { get; set; }

        [DataMember(Name = "largeIcon")]
        public string LargeIcon { get; set; }

        [DataMember(Name = "smallIcon")]
        public string SmallIcon { get; set; }

        [DataMember(Name = "wearableExtenderBackground")]
        public string WearableExtenderBackground { get; set; }

        [DataMember(Name = "msgId")]
        public string MsgId { get; set; }

        [DataMember(Name = "group")]
        public string Group { get; set; }

        [DataMember(Name = "tag")]
        public string Tag { get; set; }

        [DataMember(Name = "isReplyFailed")]
        public bool IsReplyFailed { get; set; }

        /// <summary>
        /// Each hash code pairs with the image field of the same name above it.
        /// </summary>
        [DataMember(Name = "iconHashCode")]
        public int IconHashCode { get; set; }

        [DataMember(Name = "attachImageHashCode")]
        public int AttachImageHashCode { get; set; }

        [DataMember(Name = "largeIconHashCode")]
        public int LargeIconHashCode { get; set; }

        [DataMember(Name = "smallIconHashCode")]
        public int SmallIconHashCode { get; set; }

        [DataMember(Name = "wearableExtenderBackgroundHashCode")]
        public int WearableExtenderBackgroundHashCode { get; set; }

        [DataMember(Name = "isMMS")]
        public bool IsMMS { get; set; }

        /// <summary>
        /// The key starts with upper-case MMS, unlike the rest of this contract.
        /// </summary>
        [DataMember(Name = "MMSContentsData")]
        public List<MMSContentsDataContract> MMSContents { get; set; }

        [DataMember(Name = "isSuccessGettingMessage")]
        public bool IsSuccessGettingMessage { get; set; }

        [DataMember(Name = "hasSound")]
        public bool HasSound { get; set; }

        [DataMember(Name = "hasVibrate")]
        public bool HasVibrate { get; set; }

        [DataMember(Name = "isAlarmOff")]
        public bool IsAlarmOff { get; set; }
    }

    [DataContract]
    public class RemoteDeviceDataContract
    {
        [DataMember(Name = "MACAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "deviceID")]
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// One shared item, either a file or a text. Properties without DataMember below LastMousePoint
    /// are local progress state and are never serialized.
    /// </summary>
    [DataContract]
    public class ShareContentsDataContract
    {
        public ShareContentsDataContract()
        {
            this.IsSyncContents = false;
        }

        [DataMember(Name = "contentType")]
        public string ContentType { get; set; }

        [DataMember(Name = "fileInfoData")]
        public FileDataContract FileInfoData { get; set; }

        [DataMember(Name = "textInfoData")]
        public TextDataContract TextInfoData { get; set; }

        [DataMember(Name = "isSyncContents")]
        public bool IsSyncContents { get; set; }

        [DataMember(Name = "shareId")]
        public string ShareId { get; set; }

        /// <summary>
        /// The property name differs from its wire key: FolderShareId is written as parentId.
        /// </summary>
        [DataMember(Name = "parentId")]
        public string FolderShareId { get; set; }

        /// <summary>
        /// A Windows Runtime Point, serialized with double X and Y coordinates.
        /// </summary>
        [DataMember(Name = "lastMousePoint")]
        public Windows.Foundation.Point LastMousePoint { get; set; }

        public bool IsSending { get; set; }
        public string GroupId { get; set; }
        public bool IsFinished { get; set; }
        public FileShareStatus FileStatus { get; set; }
        public System.Guid UniqueId { get; set; }
        public bool IsFailed { get; set; }

        public int Percent { get; set; }
    }

    [DataContract]
    public class SMPInfoDataContract
    {
        [DataMember(Name = "token")]
        public string Token { get; set; }
    }

    [DataContract]
    public class SocketServerInfoDataContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }
    }

    [DataContract]
    public class TextDataContract
    {
        public TextDataContract()
        {
        }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }
    }

    /// <summary>
    /// share_id uses snake case here and in TransferStartDataContract, unlike the other keys.
    /// </summary>
    [DataContract]
    public class TransferCompletedDataContract
    {
        [DataMember(Name = "isSuccess")]
        public bool IsSuccess { get; set; }

        [DataMember(Name = "share_id")]
        public string ShareId { get; set; }

        [DataMember(Name = "isSend")]
        public bool IsSend { get; set; }

        [DataMember(Name = "remainCnt")]
        public int RemainCount { get; set; }
    }

    [DataContract]
    public class TransferDataContract
    {
        [DataMember(Name = "contentType")]
        public string ContentType { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        [DataMember(Name = "isDefered")]
        public bool IsDefered { get; set; }

        [DataMember(Name = "isAutomationTest")]
        public bool IsAutomationTest { get; set; }

        [DataMember(Name = "needConnection")]
        public bool NeedConnection { get; set; }

        [DataMember(Name = "fileDatas")]
        public List<FileDataContract> FileInformations { get; set; }
    }

    /// <summary>
    /// Offset is a long, so it can address positions beyond the 2 GB range of an int.
    /// </summary>
    [DataContract]
    public class TransferStartDataContract
    {
        [DataMember(Name = "share_id")]
        public string ShareId { get; set; }

        [DataMember(Name = "offset")]
        public long Offset { get; set; }

        [DataMember(Name = "remainCnt")]
        public int RemainCount { get; set; }
    }

    [DataContract]
    public class WiDiStatusDataContract
    {
        public WiDiStatusDataContract()
        {
        }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Built only by ToMirroringJsonString, which fills all four fields.
    /// </summary>
    [DataContract]
    public class MirroringInfoDataContract
    {
        [DataMember(Name = "cmdType")]
        public string CmdType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "mainPortNum")]
        public int MainPortNum { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
