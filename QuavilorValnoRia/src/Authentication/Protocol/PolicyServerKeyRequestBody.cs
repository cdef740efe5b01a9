/*
 * Builds the body for a policy key request. The body holds a list of service names, which ToJson
 * writes as the JSON string array "svc".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public class PolicyServerKeyRequestBody : IRequestBodyPacket
    {
        [DataMember(Name = "svc")]
        public List<string> Services { get; set; }

        public PolicyServerKeyRequestBody(List<string> services)
        {
            this.Services = services;
        }

        public string ToJson()
        {
            JsonObject json = new JsonObject();
            JsonArray services = new JsonArray();

            // A null Services list throws NullReferenceException here. An empty list produces
            // {"svc":[]}.
            foreach (string service in this.Services)
            {
                services.Add(JsonValue.CreateStringValue(service));
            }

            json.SetNamedValue("svc", services);

            return json.Stringify();
        }
    }
}
