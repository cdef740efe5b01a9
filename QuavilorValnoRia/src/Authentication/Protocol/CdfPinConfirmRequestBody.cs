/*
 * Serializes a PIN confirmation result as the single field "confirmPinResult" of a packet body.
 */
using System.Runtime.Serialization;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class CdfPinConfirmRequestBody : IRequestBodyPacket
    {
        [DataMember(Name = "confirmPinResult")]
        public ConfirmPinResultType ConfirmPinResult { get; set; }

        public CdfPinConfirmRequestBody(ConfirmPinResultType confirmPinResult)
        {
            this.ConfirmPinResult = confirmPinResult;
        }

        public string ToJson()
        {
            JsonObject json = new JsonObject();
            // The enum is cast to uint, so the JSON holds the numeric enum value, not the member
            // name.
            json.SetNamedValue("confirmPinResult", JsonValue.CreateNumberValue((uint)this.ConfirmPinResult));
            return json.Stringify();
        }
    }
}
