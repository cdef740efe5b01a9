/*
 * Two enums with explicit integer codes: inter-process message kinds and service state kinds.
 */
namespace Quavilor.ValnoRia.Notification.Messages
{
    public enum InterProcessMsgType
    {
        /// <summary>
        /// Zero is any unset value's default, so it marks no usable type.
        /// </summary>
        Invalid = 0,
        TextTransfer = 1,

        FileTransfer = 2,
        UrlTransfer = 3,

        GeneralNoti = 4,
        MobileHotspot = 5,
        Alarm = 6,
        IncomingCall = 7,
        NotificationRemoved = 8,
        SessionUnlock = 9,
        CleanUp = 10,
        Disconnected = 11,
        NotifyChanged = 12,
    }

    public enum ServiceStateType
    {
        Invalid = 0,
        FileTransferHost = 1,
    }
}
