/*
 * Lists the stages of a share, numbered 0 to 6 in declaration order, with None first.
 */
namespace Quavilor.ValnoRia.Notification.Managers
{
    public enum ShareStatus
    {
        None = 0,
        Connecting,
        Ready,
        Sharing,
        Completed,
        Failed,
        Closed
    };
}
