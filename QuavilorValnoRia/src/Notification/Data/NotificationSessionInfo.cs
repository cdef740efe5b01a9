/*
 * Builds a serializable snapshot of one device session: its MAC, whether its connection is up, and
 * nested details on hotspot and HDMI mirroring state. GetNotificationSessionInfo reads the MAC and
 * connection from a NotificationSessionModel. It reads hotspot status and failure reason from
 * HotspotControlManager.Instance and the HDMI flag from MirroringManager.Instance. The small
 * nested classes exist only to give the contract its nested shape.
 */
using System;
using Quavilor.ValnoRia.Notification.Managers;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class NotificationSessionInfo
    {
        [DataMember]
        public String Mac { get; set; }
        [DataMember]
        public Boolean IsConnected { get; set; }
        [DataMember]
        public NotificationSessionInfoDetails Details { get; set; }

        /// <summary>
        /// The model's Session must be set: a model made with the parameterless constructor has a
        /// null Session, and IsConnected would be read from it. The hotspot values are cast to int
        /// so the contract carries plain numbers.
        /// </summary>
        public static NotificationSessionInfo GetNotificationSessionInfo(NotificationSessionModel model)
        {
            NotificationSessionInfo retval = new NotificationSessionInfo();
            retval.Mac = model.Mac;
            retval.IsConnected = model.Session.IsConnected;
            retval.Details = new NotificationSessionInfoDetails();
            retval.Details.HotspotInfo = new NotificationSessionHotspotInfo();
            retval.Details.HotspotInfo.HotspotStatus = (int)HotspotControlManager.Instance.HotspotStatus;
            retval.Details.HotspotInfo.HotspotFailedReason = (int)HotspotControlManager.Instance.HotspotFailedReason;
            retval.Details.MirroringInfo = new NotificationSessionMirroringInfo();
            retval.Details.MirroringInfo.IsHdmiConnected = MirroringManager.Instance.IsHdmiConnected;
            return retval;
        }
    }

    [DataContract]
    public class NotificationSessionInfoDetails
    {
        [DataMember]
        public NotificationSessionHotspotInfo HotspotInfo { get; set; }
        [DataMember]
        public NotificationSessionMirroringInfo MirroringInfo { get; set; }
    }

    [DataContract]
    public class NotificationSessionHotspotInfo
    {
        [DataMember]
        public int HotspotStatus { get; set; }
        [DataMember]
        public int HotspotFailedReason { get; set; }
    }

    [DataContract]
    public class NotificationSessionMirroringInfo
    {
        [DataMember]
        public bool IsHdmiConnected { get; set; }
    }
}
