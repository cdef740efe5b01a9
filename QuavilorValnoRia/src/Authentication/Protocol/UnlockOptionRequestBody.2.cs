using System;
using System.Linq;
using System.Runtime.Serialization;
using Windows.Data.Json;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.Data.Json;
using Windows.Security.Cryptography;


namespace Quavilor.ValnoRia.Authentication.Protocol
{

    #region UnlockOption Request Message


    /// <summary>
    /// Unlock Option request message. This has a IsUnlockEnabled field.
    /// IsUnlockEnabled field is an option whether unlock event is allowed or not.
    /// This request message is sent from companion device(Gear) to app.
    /// </summary>
    [DataContract]
    public class UnlockOptionRequestBody : IRequestBodyPacket
    {
        /// <summary>
        /// IsUnlockEnabled field is an option whether unlock event is allowed or not.
        /// </summary>
        [DataMember(Name = "isUnlockEnabled")]
        public bool IsUnlockEnabled { get; set; }


        /// <summary>
        /// Unlock Option request message constructor.
        /// </summary> 
        public UnlockOptionRequestBody(bool isUnlockEnabled)
        {
            // Stored as given; ToJson always writes the field, so false is sent explicitly rather
            // than omitted.
            this.IsUnlockEnabled = isUnlockEnabled;
        }

        /// <summary>
        /// Return json string of this RequestBody. 
        /// </summary> 
        public string ToJson()
        {
            // The key "isUnlockEnabled" must match the DataMember name so that JSON built here and
            // JSON read through the data contract agree on the field.
            Windows.Data.Json.JsonObject retJsonObject = new Windows.Data.Json.JsonObject();
            retJsonObject.SetNamedValue("isUnlockEnabled", Windows.Data.Json.JsonValue.CreateBooleanValue(IsUnlockEnabled));
            return retJsonObject.Stringify();
        }



    }

    #endregion

    #region UnlockOption Response Message

    /// <summary>
    /// Unlock Option response message. This has a ErrorCode field,
    /// which indicates result of Unlock Option.
    /// This response message is sent from app to companion device(Gear).
    /// </summary>
    [DataContract]
    internal class UnlockOptionResponseBody
    {

        /// <summary>
        /// ErrorCode indicates result of Unlock Option.
        /// </summary>
        [DataMember(Name = "errorCode")]
        public UnlockOptionResultType ErrorCode { get; set; }


        /// <summary>
        /// Unlock Option response message constructor.
        /// </summary>
        /// <param name="body">Json string of the unlock option response.</param>        
        public UnlockOptionResponseBody(String body)
        {
            // Deserializes into a temporary instance and copies only ErrorCode, so any other field
            // in the JSON is dropped; a malformed body throws out of the constructor.
            UnlockOptionResponseBody newBody = JsonDataSerializer.Deserialize<UnlockOptionResponseBody>(body);
            this.ErrorCode = newBody.ErrorCode;
        }

    }

    #endregion
}
