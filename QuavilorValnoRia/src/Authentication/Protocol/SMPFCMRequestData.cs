/*
 * The FCM part of a push request. Because every member sets EmitDefaultValue to false, null
 * strings and lists are left out of the JSON, and so are a zero TimeToLive and a false DryRun.
 * SMPPushRequestBody fills only Token, Priority, TimeToLive and Data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public class SMPFCMRequestData
    {
        /// <summary>
        /// The single-target address; SetFcmData puts the push token here.
        /// </summary>
        [DataMember(Name = "to", EmitDefaultValue = false)]
        public string Token { get; set; }

        /// <summary>
        /// Null unless set elsewhere, so the key is normally left out.
        /// </summary>
        [DataMember(Name = "registration_ids", EmitDefaultValue = false)]
        public List<string> RegistrationIDs { get; set; }

        /// <summary>
        /// FCM condition. Not yet implemented.
        /// </summary>
        [DataMember(Name = "condition", EmitDefaultValue = false)]
        public string Condition { get; set; }

        [DataMember(Name = "data", EmitDefaultValue = false)]
        public SMPFCMRequestSubData Data { get; set; }

        /// <summary>
        /// Typed as object, so whatever is assigned is serialized by its runtime type.
        /// </summary>
        [DataMember(Name = "notification", EmitDefaultValue = false)]
        public object Notification { get; set; }

        /// <summary>
        /// Not yet implemented.
        /// </summary>
        [DataMember(Name = "collapse_key", EmitDefaultValue = false)]
        public string CollapseKey { get; set; }

        [DataMember(Name = "priority", EmitDefaultValue = false)]
        public string Priority { get; set; }

        /// <summary>
        /// A value of 0 is treated as default and omitted, so zero cannot be sent explicitly.
        /// </summary>
        [DataMember(Name = "time_to_live", EmitDefaultValue = false)]
        public int TimeToLive { get; set; }

        /// <summary>
        /// Not yet implemented.
        /// </summary>
        [DataMember(Name = "restricted_package_name", EmitDefaultValue = false)]
        public string RestrictedPackageName { get; set; }

        /// <summary>
        /// Not yet implemented.
        /// </summary>
        [DataMember(Name = "dry_run", EmitDefaultValue = false)]
        public bool DryRun { get; set; }
    }
}
