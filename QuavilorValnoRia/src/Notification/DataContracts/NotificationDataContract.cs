/*
 * Describes one phone notification inside a flow message body. It holds identity fields (type,
 * flow key, key, package, group, tag, message id), display content (title, sender, text, icons,
 * attached image), reply state, sound and vibration flags, and MMS contents. In this code,
 * ToReplyJsonString fills only PackageName, FlowKey, Text, PhoneNumber, MsgId, Ticks, Group and
 * Tag, and ToRemoveJsonString fills only Key; every other field keeps its default when those
 * messages are sent.
 */
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.ApplicationModel.AppService;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class NotificationDataContract
    {
        [DataMember(Name = "type")]
        public int Type { get; set; }

        /// <summary>
        /// On replies this comes from FlowKeyManager and is looked up by Tag, not by Key.
        /// </summary>
        [DataMember(Name = "flowKey")]
        public string FlowKey { get; set; }

        /// <summary>
        /// The only field the remove message fills; it names the notification to remove.
        /// </summary>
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
        /// A long tick count; replies send 0 unless the caller passes a value.
        /// </summary>
        [DataMember(Name = "ticks")]
        public long Ticks { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// Flag of whether reply action available or not.
        /// </summary>
        [DataMember(Name = "isReplyEnable")]
        public bool IsReplyEnable { get; set; }

        /// <summary>
        /// Flag of chat type notification or not.
        /// </summary>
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

        /// <summary>
        /// Message id for reply function
        /// </summary>
        [DataMember(Name = "msgId")]
        public string MsgId { get; set; }

        [DataMember(Name = "group")]
        public string Group { get; set; }

        /// <summary>
        /// Tag to match notification data
        /// </summary>
        [DataMember(Name = "tag")]
        public string Tag { get; set; }

        /// <summary>
        /// Set true if android fail to reply the text message.
        /// </summary>
        [DataMember(Name = "isReplyFailed")]
        public bool IsReplyFailed { get; set; }

        /// <summary>
        /// Each hash code sits beside the image field with the matching name, for example
        /// IconHashCode beside Icon and LargeIconHashCode beside LargeIcon.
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
        /// Null until assigned; the list has no initializer.
        /// </summary>
        [DataMember(Name = "MMSContentsData")]
        public List<MMSContentsDataContract> MMSContents { get; set; }

        [DataMember(Name = "isSuccessGettingMessage")]
        public bool IsSuccessGettingMessage { get; set; }

        /// <summary>
        /// Sound and vibration are separate flags, both false unless the sender sets them.
        /// </summary>
        [DataMember(Name = "hasSound")]
        public bool HasSound { get; set; }

        [DataMember(Name = "hasVibrate")]
        public bool HasVibrate { get; set; }
    }
}
