/*
 * File share states; Unknown is -1, so None is 0, then connecting, sending and receiving, each
 * with a failed state.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum FileShareStatus
    {
        Unknown = -1,
        None,
        Connecting,
        ConnectingFailed,
        Sending,
        SendingFailed,
        Sent,
        Receiving,
        ReceivingFailed,
        Received,
        Failed,
        NotFile,
        RemovedFromDB,
        Cancelled
    }
}
