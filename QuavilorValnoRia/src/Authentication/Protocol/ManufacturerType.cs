/*
 * Manufacturer categories numbered 0 to 2; Galaxy is the default value.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum ManufacturerType
    {
        Galaxy,
        Quavilor,
        Others,
    }
}
