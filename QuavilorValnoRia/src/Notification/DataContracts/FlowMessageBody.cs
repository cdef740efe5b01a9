/*
 * Lists each section a flow message body can carry, each under the JSON name the phone uses. The
 * builders in FlowMessage create the body and fill only the section their command needs, leaving
 * every other section null. Transfer completion appears under two JSON names,
 * transferCompletedData and socketTransferCompletedData, both of the same contract type, so a
 * reader must check the one that matches the transfer path.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class FlowMessageBody
    {
        [DataMember(Name = "callData")]
        public CallDataContract Call { get; set; }

        [DataMember(Name = "alarmData")]
        public AlarmDataContract Alarm { get; set; }

        [DataMember(Name = "transferInfoData")]
        public TransferDataContract Transfer { get; set; }

        [DataMember(Name = "transferCompletedData")]
        public TransferCompletedDataContract TransferCompleted { get; set; }

        [DataMember(Name = "hotspotInfoData")]
        public HotspotDataContract Hotspot { get; set; }

        [DataMember(Name = "notificationData")]
        public NotificationDataContract Notification { get; set; }

        [DataMember(Name = "authConfigInfoData")]
        public AuthConfigInfoDataContract AuthConfigInfo { get; set; }

        [DataMember (Name = "mirroringInfoData")]
        public MirroringInfoDataContract MirroringInfo { get; set; }
        
        /// <summary>
        /// A list, so one body can describe several shared items at once.
        /// </summary>
        [DataMember(Name = "shareContentsDataList")]
        public List<ShareContentsDataContract> ShareContentsList { get; set; }

        [DataMember(Name = "socketTransferCompletedData")]
        public TransferCompletedDataContract SocketTransferCompleted { get; set; }

        [DataMember(Name = "socketTransferStartData")]
        public TransferStartDataContract SocketTransferStart { get; set; }

        [DataMember(Name = "widiStatusInfoData")]
        public WiDiStatusDataContract WiDiStatus { get; set; }

        [DataMember(Name = "hdmiInfoData")]
        public HdmiDataContract Hdmi { get; set; }

        [DataMember(Name = "clipboardSyncData")]
        public ClipboardSyncDataContract Clipboard { get; set; }

        [DataMember(Name ="dragStartData")]
        public DragStartDataContract DragStart { get; set; }

        /// <summary>
        /// Filled by both handshake builders and the auth config builder with the local device ID
        /// and MAC address.
        /// </summary>
        [DataMember(Name = "remoteDeviceData")]
        public RemoteDeviceDataContract RemoteDevice { get; set; }

        /// <summary>
        /// Set when socket server messages go to phones at protocol 10 or later, and by the
        /// connection-failed message.
        /// </summary>
        [DataMember(Name = "socketServerInfoData")]
        public SocketServerInfoDataContract SocketServerInfo { get; set; }
    }
}
