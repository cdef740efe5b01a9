/*
 * Serializable description of a drag start: the thumbnail file name and the list of dragged files,
 * each under its property name.
 */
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
        public List<Quavilor.ValnoRia.Notification.DataContracts.FileDataContract> FileList { get; set; }
    }
}
