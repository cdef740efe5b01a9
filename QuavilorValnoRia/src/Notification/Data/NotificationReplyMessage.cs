/*
 * Carries a reply to a phone notification: the package, key, group and tag that identify the
 * notification, plus the SMS phone number and message id, and the reply text. The factories build
 * it from one of three sources: toast arguments plus user input, a stored NotificationData, or a
 * NotificationDataContract. Setters are private, so a message is fixed once built, and FromJson
 * and ToJson move it through JsonDataSerializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Storage;
using Windows.UI.Notifications;
using Windows.Foundation.Collections;
using Quavilor.Data.Json;
using Quavilor.Collections.Generic;
using Quavilor.Foundation.Collections;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class NotificationReplyMessage
    {
        /// <summary>
        /// Key under which the reply text is read from the toast's user-input ValueSet.
        /// </summary>
        private static readonly string REPLY_KEY_NAME = "reply";
        [DataMember]
        public string PackageName { get; private set; }
        [DataMember]
        public string Key { get; private set; }
        [DataMember]
        public string Content { get; private set; }
        [DataMember]
        public string PhoneNumber { get; private set; }
        [DataMember]
        public string MsgId { get; private set; }
        [DataMember]
        public string Group { get; private set; }
        [DataMember]
        public string Tag { get; private set; }

        /// <summary>
        /// The identity fields come from the arguments dictionary and only Content comes from the
        /// user input.
        /// </summary>
        public static NotificationReplyMessage CreateFromArgumentsAndUserInput(Dictionary<string, string> arguments, ValueSet userInput)
        {
            return new NotificationReplyMessage(arguments, userInput);
        }

        /// <summary>
        /// A null source gives an empty message with every property null rather than an exception.
        /// </summary>
        public static NotificationReplyMessage CreateFromNotificationData(NotificationData notificationData)
        {
            if (notificationData == null)
                return new NotificationReplyMessage();

            return new NotificationReplyMessage(notificationData);
        }

        public static NotificationReplyMessage CreateFromNotificationDataContract(NotificationDataContract notificationDataContract)
        {
            if (notificationDataContract == null)
                return new NotificationReplyMessage();

            return new NotificationReplyMessage(notificationDataContract);
        }

        /// <summary>
        /// Used only by the factories for null input, so every property stays null.
        /// </summary>
        private NotificationReplyMessage()
        {

        }

        /// <summary>
        /// When arguments is null, the ?. leaves each identity property null. Content is still read
        /// from userInput.
        /// </summary>
        private NotificationReplyMessage(Dictionary<string, string> arguments, ValueSet userInput)
        {
            PackageName = arguments?.GetStringValueOrEmptyFromStringKey("PackageName");
            Key = arguments?.GetStringValueOrEmptyFromStringKey("Key");
            Content = userInput.GetStringOrDefault(NotificationReplyMessage.REPLY_KEY_NAME);
            PhoneNumber = arguments?.GetStringValueOrEmptyFromStringKey("PhoneNumber");
            MsgId = arguments?.GetStringValueOrEmptyFromStringKey("MsgId");
            Group = arguments?.GetStringValueOrEmptyFromStringKey("Group");
            Tag = arguments?.GetStringValueOrEmptyFromStringKey("Tag");
        }

        /// <summary>
        /// Copies the stored notification's own Content as the message text.
        /// </summary>
        private NotificationReplyMessage(NotificationData notificationData)
        {
            PackageName = notificationData.PackageName;
            Key = notificationData.Key;
            Content = notificationData.Content;
            PhoneNumber = notificationData.PhoneNumber;
            MsgId = notificationData.MsgId;
            Group = notificationData.Group;
            Tag = notificationData.Tag;
        }

        /// <summary>
        /// The contract keeps its text in Text, which is mapped onto Content here.
        /// </summary>
        private NotificationReplyMessage(NotificationDataContract notificationDataContract)
        {
            PackageName = notificationDataContract.PackageName;
            Key = notificationDataContract.Key;
            Content = notificationDataContract.Text;
            PhoneNumber = notificationDataContract.PhoneNumber;
            MsgId = notificationDataContract.MsgId;
            Group = notificationDataContract.Group;
            Tag = notificationDataContract.Tag;
        }

        /// <summary>
        /// Inverse of ToJson: restores all seven data members from the JSON text.
        /// </summary>
        public static NotificationReplyMessage FromJson(string json)
        {
            return JsonDataSerializer.Deserialize<NotificationReplyMessage>(json);
        }

        public string ToJson()
        {
            return JsonDataSerializer.Serialize(this);
        }
    }
}
