/*
 * Data contract carrying a file list and a thumbnail file name for a drag start, serialized under
 * their property names.
 */
using Quavilor.ValnoRia.Notification.DataContracts;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class DragStartEventArgs
    {
        [DataMember]
        public string ThumbnailFileName { get; set; }

        [DataMember]
        public List<FileDataContract> FileList { get; set; }
    }
}
