/*
 * Unlock methods; Others is 0 and is therefore the default.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum UnlockType
    {
        Others,
        Gear,
        Biometrics,
    }
}
