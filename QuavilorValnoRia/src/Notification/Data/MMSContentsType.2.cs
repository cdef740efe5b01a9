/*
 * MMS content kinds, from None at 0 to Others at 8.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum MMSContentsType
    {
        None,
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
