/*
 * Gives explicit codes for a file transfer's normal, canceled or host-retried state.
 */
namespace Quavilor.ValnoRia.Notification.Messages
{
    public enum FileTransferHostState
    {
        FileTransferNormal = 0,
        FileTransferCanceled = 1,
        FileTransferRetriedByHost = 2
    }
}
