/*
 * The SPP part of a push request, with serialized names set by the DataMember attributes. Because
 * every member sets EmitDefaultValue to false, nulls, 0 and 0L are omitted, so only the members
 * that were set appear on the wire. SMPPushRequestBody.SetSppData fills RegistrationID, AppData
 * and ExpiryDate.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public class SMPSPPRequestData
    {
        /// <summary>
        /// SPP registration id.
        /// </summary>
        [DataMember(Name = "regID", EmitDefaultValue = false)]
        public string RegistrationID { get; set; }

        /// <summary>
        /// Holds the device id given to SetSppData.
        /// </summary>
        [DataMember(Name = "appData", EmitDefaultValue = false)]
        public string AppData { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "requestID", EmitDefaultValue = false)]
        public string RequestID { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "sender", EmitDefaultValue = false)]
        public string Sender { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "encoding", EmitDefaultValue = false)]
        public string Encoding { get; set; }

        /// <summary>
        /// SetSppData passes in a count of minutes. A value of 0 is omitted from the JSON.
        /// </summary>
        [DataMember(Name = "expiryDate", EmitDefaultValue = false)]
        public int ExpiryDate { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "sessionInfo", EmitDefaultValue = false)]
        public string SessionInfo { get; set; }

        /// <summary>
        /// Unused.
        /// </summary>
        [DataMember(Name = "timeStamp", EmitDefaultValue = false)]
        public long TimeStamp { get; set; }
    }
}
