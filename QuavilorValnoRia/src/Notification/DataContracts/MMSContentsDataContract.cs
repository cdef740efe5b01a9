/*
 * One item of MMS content: text, a type string, a file name and an integer hash code, under the
 * m-prefixed JSON names.
 */
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class MMSContentsDataContract
    {
        [DataMember(Name = "mContentsString")]
        public string String { get; set; }

        [DataMember(Name = "mContentsType")]
        public string Type { get; set; }

        [DataMember(Name = "mContentsFileName")]
        public string FileName { get; set; }

        [DataMember(Name = "mContentsHashCode")]
        public int HashCode { get; set; }
    }
}
