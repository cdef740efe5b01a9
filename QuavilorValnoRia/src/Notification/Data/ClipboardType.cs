/*
 * Clipboard content types; Text, Image and HTML take the bit values 1, 2 and 4.
 */
namespace Quavilor.ValnoRia.Notification.Data
{
    public enum ClipboardType
    {
        ForSync = 0,
        Text = 1,
        Image = 2,
        HTML = 4,
    }
}
