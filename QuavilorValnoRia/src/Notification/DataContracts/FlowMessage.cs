/*
 * Builds JSON notification messages for the flow channel and defines the data contracts that make
 * up a message body. Each static builder in the FlowMessage partial creates a new FlowMessage and
 * sets Cmd to the name of a FlowCommandType value. It then fills only the Notification section of
 * a fresh FlowMessageBody and passes the message to ToJsonString for the text. FlowMessageBody
 * holds one optional section per kind of payload, and each section class maps its properties to
 * wire keys through DataMember names. Properties without a DataMember attribute stay local to the
 * process and are never part of the contract.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Version;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    public sealed partial class FlowMessage
    {
        /// <summary>
        /// Turns a reply into a RecvReplyCommand message. The flow key is looked up from the
        /// reply's Tag, and the Tag itself is also sent unchanged, so both travel together. Content
        /// must not be null, because Replace is called on it. PackageName, PhoneNumber, MsgId and
        /// Group are copied without checks. When the caller passes no ticks, Ticks is sent as 0.
        /// </summary>
        public static string ToReplyJsonString(NotificationReplyMessage notificationReplyMessage, long ticks = 0)
        {
            FlowMessage msg = new FlowMessage();
            // ToString on an enum value gives its member name, so Cmd holds the text
            // RecvReplyCommand rather than a number.
            msg.Cmd = FlowCommandType.RecvReplyCommand.ToString();
            msg.Body = new FlowMessageBody();
            msg.Body.Notification = new NotificationDataContract();
            msg.Body.Notification.PackageName = notificationReplyMessage.PackageName;
            msg.Body.Notification.FlowKey = FlowKeyManager.Instance.GetFlowKey(notificationReplyMessage.Tag);
            // Every carriage return becomes a line feed, including those in CRLF pairs: "a\r\nb"
            // becomes "a\n\nb" and "a\rb" becomes "a\nb".
            msg.Body.Notification.Text = notificationReplyMessage.Content.Replace("\r", "\n");
            msg.Body.Notification.PhoneNumber = notificationReplyMessage.PhoneNumber;
            msg.Body.Notification.MsgId = notificationReplyMessage.MsgId;
            msg.Body.Notification.Ticks = ticks;
            msg.Body.Notification.Group = notificationReplyMessage.Group;
            msg.Body.Notification.Tag = notificationReplyMessage.Tag;
            return ToJsonString(msg);
        }

        /// <summary>
        /// Builds a RecvRegisterNotificationAlarmCommand message. Unlike the reply builder, the
        /// flow key comes straight from the caller with no lookup. Only FlowKey, PackageName and
        /// IsAlarmOff are set. NotificationDataContract members keep the default EmitDefaultValue
        /// of true, so the remaining members are still written with their defaults, such as null, 0
        /// and false.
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
    }

    /// <summary>
    /// Envelope for a message payload, where a sender fills only the sections it needs. Every
    /// member sets EmitDefaultValue = false, so a null section is left out of the output. A reply
    /// or alarm message therefore carries only notificationData.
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

        /// <summary>
        /// A list rather than a single section, so one message can carry several shared items.
        /// </summary>
        [DataMember(Name = "shareContentsDataList", EmitDefaultValue = false)]
        public List<ShareContentsDataContract> ShareContentsList { get; set; }

        /// <summary>
        /// Uses the same type as TransferCompleted but is written and read under its own key,
        /// socketTransferCompletedData, so the two never collide.
        /// </summary>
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

    /// <summary>
    /// A single connection flag sent under hdmiInfoData.
    /// </summary>
    [DataContract]
    public class HdmiDataContract
    {
        [DataMember(Name = "isConnected")]
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Every value is a string, including the result, support and status fields. The wire keys are
    /// upper case with underscores rather than the camel case used elsewhere, and each must match
    /// exactly to be read.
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
    /// One item of MMS content. The property named String is sent as mContentsString, and HashCode
    /// travels as a plain int next to FileName.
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
    /// Notification payload filled by both builders above. No member sets EmitDefaultValue, so
    /// every field appears in the output even when unset.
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

        /// <summary>
        /// A long; ToReplyJsonString fills it from its ticks argument, which defaults to 0.
        /// </summary>
        [DataMember(Name = "ticks")]
        public long Ticks { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// Plain bools like this one are written as false when not set, so a receiver cannot tell
        /// an unset value from false.
        /// </summary>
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
        /// Each hash code is an int paired by name with one image string above: icon, attachImage,
        /// largeIcon, smallIcon and wearableExtenderBackground.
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
        /// This key starts with upper-case MMS, unlike the camel-case keys around it. The value is
        /// written as null when no list is set.
        /// </summary>
        [DataMember(Name = "MMSContentsData")]
        public List<MMSContentsDataContract> MMSContents { get; set; }

        [DataMember(Name = "isSuccessGettingMessage")]
        public bool IsSuccessGettingMessage { get; set; }

        [DataMember(Name = "hasSound")]
        public bool HasSound { get; set; }

        [DataMember(Name = "hasVibrate")]
        public bool HasVibrate { get; set; }

        /// <summary>
        /// The only field set from the isAlarmOff argument of
        /// ToRegisterNotificationAlarmJsonString.
        /// </summary>
        [DataMember(Name = "isAlarmOff")]
        public bool IsAlarmOff { get; set; }
    }

    /// <summary>
    /// Identifies a remote device by a MAC address string and a device id string.
    /// </summary>
    [DataContract]
    public class RemoteDeviceDataContract
    {
        [DataMember(Name = "MACAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "deviceID")]
        public string DeviceId { get; set; }
    }

    [DataContract]
    public class ShareContentsDataContract
    {
        /// <summary>
        /// Sets IsSyncContents to false, which is also the bool default. Data contract serializers
        /// create objects without calling constructors, so on deserialization the value comes only
        /// from the payload or that default.
        /// </summary>
        public ShareContentsDataContract()
        {
            this.IsSyncContents = false;
        }

        [DataMember(Name = "contentType")]
        public string ContentType { get; set; }

        /// <summary>
        /// A share item can hold a file part, a text part or both. The member not set is written as
        /// null, because these members keep the default EmitDefaultValue.
        /// </summary>
        [DataMember(Name = "fileInfoData")]
        public FileDataContract FileInfoData { get; set; }

        [DataMember(Name = "textInfoData")]
        public TextDataContract TextInfoData { get; set; }

        [DataMember(Name = "isSyncContents")]
        public bool IsSyncContents { get; set; }

        [DataMember(Name = "shareId")]
        public string ShareId { get; set; }

        /// <summary>
        /// The wire key parentId maps to FolderShareId, so renaming the key breaks the match with
        /// the other side.
        /// </summary>
        [DataMember(Name = "parentId")]
        public string FolderShareId { get; set; }

        /// <summary>
        /// Windows.Foundation.Point is a struct, so this is never null and is 0,0 when not set.
        /// </summary>
        [DataMember(Name = "lastMousePoint")]
        public Windows.Foundation.Point LastMousePoint { get; set; }

        /// <summary>
        /// These properties, down to Percent, carry no DataMember. They hold local transfer state
        /// only and are neither sent nor read back from a payload.
        /// </summary>
        public bool IsSending { get; set; }
        public string GroupId { get; set; }
        public bool IsFinished { get; set; }
        public FileShareStatus FileStatus { get; set; }
        public System.Guid UniqueId { get; set; }
        public bool IsFailed { get; set; }

        public int Percent { get; set; }
    }

    /// <summary>
    /// Carries a single token string under smpInfoData.
    /// </summary>
    [DataContract]
    public class SMPInfoDataContract
    {
        [DataMember(Name = "token")]
        public string Token { get; set; }
    }

    /// <summary>
    /// Describes a socket server as a type string, an address string and an int port.
    /// </summary>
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
    /// Keys mix snake-case share_id with camel-case isSuccess, isSend and remainCnt. Each key must
    /// match the other side exactly.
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

    /// <summary>
    /// Transfer description with text fields, three flags and a file list.
    /// </summary>
    [DataContract]
    public class TransferDataContract
    {
        [DataMember(Name = "contentType")]
        public string ContentType { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        /// <summary>
        /// The key isDefered is spelled this way on the wire, so correcting the spelling would
        /// change the contract.
        /// </summary>
        [DataMember(Name = "isDefered")]
        public bool IsDefered { get; set; }

        [DataMember(Name = "isAutomationTest")]
        public bool IsAutomationTest { get; set; }

        [DataMember(Name = "needConnection")]
        public bool NeedConnection { get; set; }

        /// <summary>
        /// The wire key fileDatas maps to FileInformations.
        /// </summary>
        [DataMember(Name = "fileDatas")]
        public List<FileDataContract> FileInformations { get; set; }
    }

    /// <summary>
    /// Uses the same share_id and remainCnt keys as TransferCompletedDataContract and adds a long
    /// offset.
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

    /// <summary>
    /// Status and group name, both carried as strings.
    /// </summary>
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
    /// cmdType and hostName are strings, while mainPortNum and version are ints, so a numeric
    /// version cannot carry dotted text.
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
