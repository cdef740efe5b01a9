/*
 * Data contracts for the FCM part of a push-service response, mapping the JSON names shown in the
 * remarks onto properties: an outer result code and message, an optional fcmResults object with
 * delivery counts, and a list of per-message details. As the remarks show, resultCode is 0 with
 * "Success" even when delivery failed, so the outcome has to be read from the success and failure
 * counts or from the error entries in the details.
 */
using Quavilor.Data.Json;
using System;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    /// <remarks>
    /// if post FCM is successed.
    /// "resultCode" : 0
    /// "resultMsg" : "Success"
    /// "fcmResults" :
    /// {
    ///     "multicast_id":&lt;multicast id&gt;
    ///     "success":1
    ///     "failure":0
    ///     "canonical_ids":0
    ///     "results":
    ///     [
    ///         {"message_id":"&lt;message id&gt;"}
    ///     ]
    /// }
    /// 
    /// if post FCM is failed.
    /// "resultCode" : 0,
    /// "resultMsg" : "Success",
    /// "fcmResults": {
    ///     "multicast_id":&lt;multicast id&gt;,
    ///     "success":0,
    ///     "failure":1,
    ///     "canonical_ids":0,
    ///     "results": [ { "error" :"NotRegistered" } ]
    /// }
    /// </remarks>

    [System.Runtime.Serialization.DataContract]
    public class SMPFCMResponseData
    {
        [System.Runtime.Serialization.DataMember(Name = "resultCode")]
        public int Code { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "resultMsg")]
        public string Message { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves fcmResults out of serialized output when it is null.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "fcmResults", EmitDefaultValue = false)]
        public SMPFCMResponseResults Results { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class SMPFCMResponseResults
    {
        /// <summary>
        /// multicast_id is read as a 64-bit integer.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "multicast_id")]
        public Int64 ID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "success")]
        public int Success { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "failure")]
        public int Failure { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "canonical_ids")]
        public int CanonicalIDs { get; set; }

        /// <summary>
        /// The details list holds one entry per message; in the examples a single message gives one
        /// entry.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "results")]
        public List<SMPFCMResponseResultsDetail> Results { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class SMPFCMResponseResultsDetail
    {
        /// <summary>
        /// A detail carries message_id when delivery succeeded or error when it failed, so one of
        /// the two is normally null.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "message_id", EmitDefaultValue = false)]
        public string ID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }
    }
}
