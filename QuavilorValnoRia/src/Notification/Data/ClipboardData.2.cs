/*
 * Holds clipboard content as a data contract: a type code and an event request code, both set to
 * zero by the constructor, plus text and a list of file descriptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class ClipboardData
    {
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
        public string clipboardString { get; set; }

        /// <summary>
        /// Unlike the other members, this is a public field, not a property; DataMember still
        /// serializes it, and it is null until assigned.
        /// </summary>
        [DataMember]
        public List<Quavilor.ValnoRia.Notification.DataContracts.FileDataContract> fileList;
    }
}
