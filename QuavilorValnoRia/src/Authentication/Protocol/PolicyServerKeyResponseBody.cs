/*
 * Data contracts for the policy server's key response. PolicyServerKeyResponseBody is the root: it
 * holds a last-modified string, a revision number and two lists. Each PolicyServerApplication
 * describes one app and nests a PolicyServerCurrentApplication. Each PolicyServerService carries a
 * list of PolicyServerServicePolicy name/value pairs. All of it is filled only by FromJsonString,
 * which maps the snake_case wire names listed in the DataMember attributes.
 */
using Quavilor.Data.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public class PolicyServerCurrentApplication
    {
        [DataMember(Name = "app_version")]
        public string Version { get; set; }

        /// <summary>
        /// Numeric code from the server; this code does not interpret it.
        /// </summary>
        [DataMember(Name = "app_version_type")]
        public int VersionType { get; set; }
    }

    [DataContract]
    public class PolicyServerApplication
    {
        [DataMember(Name = "app_name")]
        public string Name { get; set; }

        [DataMember(Name = "app_version")]
        public string Version { get; set; }

        [DataMember(Name = "app_version_type")]
        public int VersionType { get; set; }

        [DataMember(Name = "app_version_code")]
        public string VersionCode { get; set; }

        /// <summary>
        /// Integer as sent by the server; no unit is applied or checked here.
        /// </summary>
        [DataMember(Name = "poll_period")]
        public int PollPeriod { get; set; }

        [DataMember(Name = "app_use")]
        public string Use { get; set; }

        [DataMember(Name = "current_app_version_info")]
        public PolicyServerCurrentApplication CurrentApplication { get; set; }
    }

    [DataContract]
    public class PolicyServerServicePolicy
    {
        [DataMember(Name = "plc_nm")]
        public string Name { get; set; }

        /// <summary>
        /// Policy values stay as strings, so callers must parse numeric or boolean policies
        /// themselves.
        /// </summary>
        [DataMember(Name = "plc_val")]
        public string Value { get; set; }
    }

    [DataContract]
    public class PolicyServerService
    {
        [DataMember(Name = "svc_use")]
        public string Use { get; set; }

        [DataMember(Name = "svc_nm")]
        public string Name { get; set; }

        [DataMember(Name = "svc_cd")]
        public int Code { get; set; }

        /// <summary>
        /// Null when the service entry has no "policy" array.
        /// </summary>
        [DataMember(Name = "policy")]
        public List<PolicyServerServicePolicy> Policy { get; set; }
    }

    [DataContract]
    public class PolicyServerKeyResponseBody
    {
        [DataMember(Name = "last_modified")]
        public string LastModified { get; set; }

        [DataMember(Name = "revision")]
        public int Revision { get; set; }

        [DataMember(Name = "app")]
        public List<PolicyServerApplication> Application { get; set; }

        [DataMember(Name = "svc")]
        public List<PolicyServerService> Services { get; set; }

        /// <summary>
        /// Static factory. No constructor parses JSON for this type, unlike the Cdf response
        /// bodies.
        /// </summary>
        public static PolicyServerKeyResponseBody FromJsonString(string jsonString)
        {
            return JsonDataSerializer.Deserialize<PolicyServerKeyResponseBody>(jsonString);
        }
    }
}
