/*
 * Lists authentication kinds, numbered from 0 in declaration order.
 */
namespace Quavilor.ValnoRia.Authentication.Identity
{
    public enum AuthenticationKind
    {
        InApp,
        Unlock,
        Register,
        SilentBioemtrics,
        SilentPhone,
        SilentWatch
    }
}
