/*
 * Hotspot states; Unknown is -1, so None is 0 and the rest count up.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum HotspotStatus
    {
        Unknown = -1,
        None,
        Disconnected,
        Starting,
        Connected,
        Stopping,
        Disabled,
        Unsupported
    }
}
