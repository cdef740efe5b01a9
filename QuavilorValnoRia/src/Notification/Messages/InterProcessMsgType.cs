/*
 * Lists the message types passed between processes, from text, file and URL transfers to session,
 * cleanup and disconnect events.
 */
namespace Quavilor.ValnoRia.Notification.Messages
{
    public enum InterProcessMsgType
    {
        /// <summary>
        /// Zero is the enum's default, so an unset type reads as Invalid.
        /// </summary>
        Invalid = 0,    
        /// <summary>
        /// The later members count up from here, so FileTransfer is 2 and NotifyChanged is 12.
        /// </summary>
        TextTransfer = 1,
        FileTransfer,
        UrlTransfer,
        GeneralNoti,
        MobileHotspot,
        Alarm,
        IncomingCall,
        NotificationRemoved,
        SessionUnlock,
        CleanUp,  
        Disconnected,         
        NotifyChanged
    };
}
