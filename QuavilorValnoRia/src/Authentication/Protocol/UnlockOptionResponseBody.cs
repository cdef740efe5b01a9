/*
 * Parses a response body string in the constructor: it deserializes a second instance from the
 * JSON and copies that instance's errorCode into this one.
 */
using Quavilor.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [System.Runtime.Serialization.DataContract]
    class UnlockOptionResponseBody
    {
        [System.Runtime.Serialization.DataMember(Name = "errorCode")]
        public UnlockOptionResultType ErrorCode { get; set; }

        public UnlockOptionResponseBody(string body)
        { 
            UnlockOptionResponseBody result = JsonDataSerializer.Deserialize<UnlockOptionResponseBody>(body);
            this.ErrorCode = result.ErrorCode;
        }

    }
}
