/*
 * Mirroring command steps; None is 0 and is therefore the default.
 */
namespace Quavilor.ValnoRia.Notification.Commands
{
    public enum MirroringCommand
    {
        None,
        INIT,
        INIT_CONNECT,
        INIT_OPEN,
        START,
        STOP,
        DEINIT,         
    }
}
