/*
 * Lists the kinds of MMS content; None is zero, so an unset value reads as None.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum MMSContentsType
    {
        None = 0,
        Image,
        Video,
        Audio,
        Contact,
        Calendar,
        Map,
        Text,
        Others
    }
}
