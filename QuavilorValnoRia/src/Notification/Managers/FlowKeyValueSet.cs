/*
 * Holds one flow key and its tag as a pair, serialized under the JSON names "key" and "value" by
 * the data contract attributes.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Managers
{
    [DataContract]
    public class FlowKeyValueSet
    {
        public FlowKeyValueSet(string key, string value)
        {
            Key = key;
            Value = value;
        }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
