/*
 * Top-level body of a push-service response: a request id, optional FCM and SPP result sections,
 * and an outer result code and message, all filled from JSON text by FromJsonString.
 */
using Quavilor.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [System.Runtime.Serialization.DataContract]
    public class SMPPushResponseBody
    {
        [System.Runtime.Serialization.DataMember(Name = "requestID", EmitDefaultValue = false)]
        public string RequestID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "fcm", EmitDefaultValue = false)]
        public SMPFCMResponseData FCM { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "spp", EmitDefaultValue = false)]
        public SMPSPPResponseData SPP { get; set; }

        /// <summary>
        /// EmitDefaultValue false affects only writing; when resultCode is absent from the JSON,
        /// Code reads as 0.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "resultCode", EmitDefaultValue = false)]
        public int Code { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "resultMsg", EmitDefaultValue = false)]
        public string Message { get; set; }


        public static SMPPushResponseBody FromJsonString(string jsonString)
        {
            return JsonDataSerializer.Deserialize<SMPPushResponseBody>(jsonString);
        }
    }
}
