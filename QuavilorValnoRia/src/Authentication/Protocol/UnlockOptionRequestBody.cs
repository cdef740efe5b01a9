/*
 * Request body with a single flag that turns unlock on or off; ToJson builds the JSON by hand with
 * Windows.Data.Json, using the same isUnlockEnabled name as the data member.
 */
using Quavilor.Data.Json;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [System.Runtime.Serialization.DataContract]
    public class UnlockOptionRequestBody : IRequestBodyPacket
    {
        [System.Runtime.Serialization.DataMember(Name = "isUnlockEnabled")]
        public bool IsUnlockEnabled { get; set; }
        public UnlockOptionRequestBody(bool isUnlockEnabled)
        {
            IsUnlockEnabled = isUnlockEnabled;
        }
    
        public string ToJson()
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue("isUnlockEnabled", JsonValue.CreateBooleanValue(IsUnlockEnabled));
            return jsonObject.Stringify();
        }
    }
}
