/*
 * Two tag types: Fido at 0 and Cdf at 1.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum TagType
    {
        Fido,
        Cdf,
    }
}
