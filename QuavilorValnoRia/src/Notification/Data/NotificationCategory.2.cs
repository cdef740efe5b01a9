/*
 * Notification categories with sparse fixed values: Unknown at -1, 0 to 3, 10 to 99, then 100 to
 * 105.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum NotificationCategory
    {
        Unknown = -1,
        System = 0,
        Message = 1,
        Notification = 2,
        General = 3,
        ReplyMessage = 10,
        ReplyMessenger = 19,
        MessageText = 22,
        MissedCall = 28,
        Removed = 99,
        IncomingCall = 100,
        Alarm = 101,
        URL = 102,
        Text = 103,
        File = 104,
        Information = 105,
        // names ShareManager gives the links and text it sends
        UrlShared = URL,
        TextShared = Text
    }
}
