/*
 * Reasons a file share fails: None at 0, then send and receive failures at start and at
 * completion.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum FileShareFailedReason
    {
        None,
        SendFileTransferStartFailed,
        SendFileTransferCompletedFailed,
        ReceiveFileTransferStartFailed,
        ReceiveFileTransferCompletedFailed,
        FailedTurnOnWiFiFromPhone
    }
}
