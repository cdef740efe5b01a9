/*
 * Holds clipboard text, a file list and two integer codes for serialized exchange, plus a local
 * flag marking whether the data is outgoing.
 */
using Quavilor.ValnoRia.Notification.DataContracts;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class ClipboardData
    {
        [DataMember]
        public List<FileDataContract> FileList;

        public ClipboardData()
        {
            this.Type = 0;
            this.EventRequestType = 0;
        }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public int EventRequestType { get; set; }

        [DataMember]
        public string ClipboardString { get; set; }

        /// <summary>
        /// No DataMember, so this flag stays local and is never serialized.
        /// </summary>
        public bool IsForSending { get; set; }
    }
}
