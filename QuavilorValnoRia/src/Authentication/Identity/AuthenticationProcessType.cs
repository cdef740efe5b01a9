/*
 * Lists authentication process types; None, at 0, is the default.
 */
namespace Quavilor.ValnoRia.Authentication.Identity
{
    public enum AuthenticationProcessType
    {
        None,
        DesktopApp,
        BackgroundTask,
        Silent
    }
}
