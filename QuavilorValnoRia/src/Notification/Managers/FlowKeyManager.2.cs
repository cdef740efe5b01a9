/*
 * Assigns each flow key a short numeric string tag and looks keys up again by tag. The pairs are
 * kept in one list on a lazily created singleton. Asking for an unseen key adds a pair whose tag
 * is the current counter value, logs it, advances the counter and serializes the whole container.
 * Both lookups log and swallow exceptions instead of throwing.
 */
using Quavilor.ValnoRia.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;

namespace Quavilor.ValnoRia.Notification.Managers
{
    [DataContract]
    public class FlowKeyDataContract
    {
        [DataMember(Name = "flowKeySet")]
        public List<FlowKeyValueSet> FlowKeySet { get; set; }
    }

    [DataContract]
    public class FlowKeyValueSet
    {
        public FlowKeyValueSet(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }

    public class FlowKeyManager
    {
        private static FlowKeyManager _instance;
        public static FlowKeyManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FlowKeyManager();
                }

                return _instance;
            }
        }

        private FlowKeyDataContract _flowKeyMsgCont = new FlowKeyDataContract();
        public FlowKeyDataContract FlowKeyMsgCont
        {
            get
            {
                // Guarantees callers a list even after the setter installs a container whose
                // FlowKeySet is null, so lookups and Add never start from a null list.
                if (this._flowKeyMsgCont.FlowKeySet == null)
                {
                    this._flowKeyMsgCont.FlowKeySet = new List<FlowKeyValueSet>();
                }
                return this._flowKeyMsgCont;
            }
            set
            {
                this._flowKeyMsgCont = value;
            }
        }

        /// <summary>
        /// Next tag to hand out; starts at 0 unless set from outside, and GetTag reads it before
        /// incrementing it.
        /// </summary>
        public int FlowKeyValueCount { get; set; }

        public string GetTag(string flowKey)
        {
            var result = string.Empty;

            try
            {
                if (FlowKeyMsgCont.FlowKeySet.Where(x => x.Key == flowKey).Any())
                {
                    // If the key occurs more than once, the first pair in list order wins.
                    result = FlowKeyMsgCont.FlowKeySet.Where(x => x.Key == flowKey).FirstOrDefault().Value;
                }
                else
                {
                    // With the counter at 2, a new key gets tag "2", the pair (key, "2") is stored
                    // and the counter becomes 3.
                    result = FlowKeyValueCount.ToString();
                    FlowKeyMsgCont.FlowKeySet.Add(new FlowKeyValueSet(flowKey, FlowKeyValueCount.ToString()));
                    LogManager.Instance.Write(string.Format("(Tag Added: ({0} => {1}))", flowKey, FlowKeyValueCount));
                    FlowKeyValueCount++;

                    JsonDataSerializer.Serialize(this.FlowKeyMsgCont);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }

            // If an exception occurs after the tag is assigned, the caller still receives that
            // tag; an earlier failure returns an empty string.
            return result;
        }

        public string GetFlowKey(string tag)
        {
            var flowKey = string.Empty;

            try
            {
                // Tags are matched as exact strings, so "02" does not find tag "2"; on no match
                // the result stays empty.
                if (FlowKeyMsgCont.FlowKeySet.Where(x => x.Value == tag).Any())
                {
                    flowKey = FlowKeyMsgCont.FlowKeySet.Where(x => x.Value == tag).FirstOrDefault().Key;
                }
                else
                {
                    LogManager.Instance.Write("Can't get flowKey. there is not flowkey matching for tag '" + tag + "'");
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }

            return flowKey;
        }
    }

    public class AuthenticatedCompanionDeviceInfoResult
    {
        public string Mac { get; set; }
        public DeviceType Type { get; set; }
    }

}
