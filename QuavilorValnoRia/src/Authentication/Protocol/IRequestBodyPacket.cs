/*
 * A request body that can produce itself as a JSON string.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public interface IRequestBodyPacket
    {
        string ToJson();
    }
}
