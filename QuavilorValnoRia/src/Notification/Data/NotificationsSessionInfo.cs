/*
 * Builds a serializable snapshot of a notification session from a NotificationSessionModel. The
 * MAC, device type as an int and connection state are copied. For TYPE_VALNORIA_V2 devices a
 * Details block is added with hotspot status, hotspot failure reason and HDMI state. For any other
 * type, Details stays null. The nested detail classes only give that snapshot its serialized
 * shape.
 */
using System.Runtime.Serialization;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class NotificationSessionInfo
    {
        [DataMember]
        public string Mac { get; set; }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public bool IsConnected { get; set; }

        [DataMember]
        public NotificationSessionInfoDetails Details { get; set; }

        /// <summary>
        /// Precondition: the model's Session must be set, because IsConnected is read from it
        /// unchecked, and a model from the parameterless constructor has a null Session.
        /// </summary>
        public static NotificationSessionInfo GetNotificationSessionInfo(NotificationSessionModel model)
        {
            NotificationSessionInfo sessionInfo = new NotificationSessionInfo();

            sessionInfo.Mac = model.Mac;
            sessionInfo.Type = (int)model.Type;
            sessionInfo.IsConnected = model.Session.IsConnected;

            if (model.Type == DeviceType.TYPE_VALNORIA_V2)
            {
                sessionInfo.Details = new NotificationSessionInfoDetails();
                sessionInfo.Details.HotspotInfo = new NotificationSessionHotspotInfo();
                // Hotspot and mirroring values come from the shared manager instances at call
                // time, not from this model, so every V2 session built at the same moment gets the
                // same details.
                sessionInfo.Details.HotspotInfo.HotspotStatus = (int)HotspotControlManager.Instance.HotspotStatus;
                sessionInfo.Details.HotspotInfo.HotspotFailedReason = (int)HotspotControlManager.Instance.HotspotFailedReason;

                sessionInfo.Details.MirroringInfo = new NotificationSessionMirroringInfo();
                sessionInfo.Details.MirroringInfo.IsHdmiConnected = MirroringManager.Instance.IsHdmiConnected;
            }

            return sessionInfo;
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
