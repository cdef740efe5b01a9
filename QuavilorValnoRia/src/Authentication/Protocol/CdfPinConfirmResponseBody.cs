/*
 * Reads the "confirmPinResult" field from a JSON body and keeps it as the matching enum.
 */
using Quavilor.Data.Json;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class CdfPinConfirmResponseBody
    {
        [DataMember(Name = "confirmPinResult")]
        public ConfirmPinResultType ConfirmPinResult { get; set; }

        public CdfPinConfirmResponseBody(string body)
        {
            // Deserializes into a temporary instance and copies its only field into this one.
            CdfPinConfirmResponseBody data = JsonDataSerializer.Deserialize<CdfPinConfirmResponseBody>(body);
            this.ConfirmPinResult = data.ConfirmPinResult;
        }
    }
}
