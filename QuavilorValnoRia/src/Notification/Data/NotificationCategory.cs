namespace Quavilor.ValnoRia.Notification.Data
{
    /// <summary>
    /// Values are explicit and sparse, with gaps such as 2 and 4 to 9, so casting an arbitrary
    /// integer can yield an unnamed value. The default is System, not Unknown.
    /// </summary>
    public enum NotificationCategory
    {

        Unknown = -1,
        System = 0,                     // Android OS data
        Message = 1,                    // New message
        General = 3,                    // Many applications' defined value. (Much used).
        ReplyMessage = 10,
        ReplyMessenger = 19,            // From fb messenger
        MessageText = 22,               // Message notification's text type
        MissedCall = 28,                // From Missed call
        Removed = 99,                   // Notification's category is not defined or not interested category.
        IncomingCall = 100,             // From Incoming call
        Alarm = 101,                    // From Alarm
        URL = 102,                      // From Chrome browser
        Text = 103,                     // From other browsers or apps
        File = 104,                     // From ES File Explorer and so on
        Information = 105,              // From UC browser ..etc.
        DeviceStatus = 106
    }
}
