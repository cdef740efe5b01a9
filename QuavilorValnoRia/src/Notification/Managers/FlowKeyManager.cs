/*
 * Maps flow keys to numeric string tags and back. One lazily created shared instance keeps the
 * pairs in a single FlowKeyDataContract list. GetTag turns an unseen key into a tag taken from the
 * counter, records the pair and passes the contract to the JSON serializer, while GetFlowKey only
 * reads the list. The counter is a separate public property, so tags stay distinct only while it
 * is not set back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Media.Core;
using Quavilor.Foundation.Diagnostics;
using System.Runtime.Serialization;
using Quavilor.Foundation.Utility;
using Quavilor.Data.Json;

namespace Quavilor.ValnoRia.Notification.Managers
{
    [DataContract]
    public class FlowKeyDataContract
    {
        [DataMember(Name = "flowKeySet")]
        public List<FlowKeyValueSet> FlowKeySet { get; set; }
    }

    public class FlowKeyManager
    {
        FlowKeyDataContract _flowKeyMsgCont = new FlowKeyDataContract();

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

        /// <summary>
        /// Fills in an empty list when none is set, so the lookups need no null check.
        /// </summary>
        public FlowKeyDataContract FlowKeyMsgCont
        {
            get
            {
                if(_flowKeyMsgCont.FlowKeySet == null)
                {
                    _flowKeyMsgCont.FlowKeySet = new List<FlowKeyValueSet>();
                }
                return _flowKeyMsgCont;
            }
            set
            {
                _flowKeyMsgCont = value;
            }
        }

        /// <summary>
        /// Next tag to hand out; GetTag raises it by one for each new key.
        /// </summary>
        public int FlowKeyValueCount { get; set; }

        public string GetTag(string flowKey)
        {
            string result = string.Empty;

            try
            {
                // Example: with the counter at 0, GetTag("a") gives "0" and GetTag("b") gives "1".
                // Calling GetTag("a") again gives "0" and leaves the counter at 2.
                if (FlowKeyMsgCont.FlowKeySet.Where(x => x.Key == flowKey).Any())
                {
                    result = FlowKeyMsgCont.FlowKeySet.Where(x => x.Key == flowKey).FirstOrDefault().Value;
                }
                else
                {
                    // result is set first, so a failure later in this branch still returns the new
                    // tag.
                    result = FlowKeyValueCount.ToString();
                    FlowKeyMsgCont.FlowKeySet.Add(new FlowKeyValueSet(flowKey, FlowKeyValueCount.ToString()));
                    LogManager.Instance.Write(string.Format("(Tag Added: ({0} => {1}))", flowKey, FlowKeyValueCount));
                    FlowKeyValueCount++;
                    JsonDataSerializer.Serialize<FlowKeyDataContract>(FlowKeyMsgCont);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            return result;
        }


        public string GetFlowKey(string tag)
        {
            string result = string.Empty;
            try
            {
                // If tags repeat, the first matching pair wins; an unknown tag returns the empty
                // string.
                if (FlowKeyMsgCont.FlowKeySet.Where(x => x.Value == tag).Any())
                {
                    result = FlowKeyMsgCont.FlowKeySet.Where(x => x.Value == tag).FirstOrDefault().Key;
                }
                else
                {
                    LogManager.Instance.Write("Can't get flowKey. there is not flowkey matching for tag '" + tag + "'");
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            return result;
        }
    }
}
