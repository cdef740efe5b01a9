using Quavilor.Data.Json;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    /// <remarks>
    /// if post SPP is successed.
    /// "resultCode" : 0,
    /// "resultMsg" : "Success",
    /// "results" :
    /// [
    ///     {
    ///         "regID":"&lt;registration id&gt;"
    ///         "requestID":"&lt;request id&gt;"
    ///         "statusCode":201
    ///         "statusMsg":"Success"
    ///     }
    /// ]
    /// 
    /// if post SPP is failed.
    /// "resultCode" : 0,
    /// "resultMsg" : "Success",
    /// "results":
    /// [
    ///     {
    ///         "regID" :"&lt;registration id&gt;"
    ///         "requestID":"&lt;request id&gt;"
    ///         "statusCode":91159
    ///         "statusMsg":"No registered endpoints matched with selection criteria [504001]"
    ///     }
    /// ]
    /// </remarks>

    [System.Runtime.Serialization.DataContract]
    public class SMPSPPResponseData
    {
        /// <summary>
        /// resultCode is 0 in both samples above; the outcome of each send is in the per-result
        /// statusCode.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "resultCode")]
        public int Code { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "resultMsg")]
        public string Message { get; set; }

        /// <summary>
        /// Null when the reply has no results array.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "results", EmitDefaultValue = false)]
        public List<SMPSPPResponseResults> Results { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class SMPSPPResponseResults
    {
        [System.Runtime.Serialization.DataMember(Name = "regID")]
        public string RegistartionID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "requestID")]
        public string RequestID { get; set; }

        /// <summary>
        /// 201 in the success sample and 91159, with the reason in statusMsg, in the failure
        /// sample, so a zero check here does not mean success.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "statusCode")]
        public int Code { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "statusMsg")]
        public string Message { get; set; }

    }
}
