/*
 * Describes one file for serialization, with its name, size, URI and binary content as data
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract()]
    public class FileDataContract
    {
        public FileDataContract()
        {
        }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "fileSize")]
        public long FileSize { get; set; }

        [DataMember(Name = "fileUri")]
        public string FileUri { get; set; }

        [DataMember(Name = "fileBinary")]
        public String FileBinary { get; set; }

        /// <summary>
        /// FilePath and RelativeFilePath have no DataMember attribute, so the serializer skips them
        /// and they stay local.
        /// </summary>
        public string FilePath { get; set; }

        public String RelativeFilePath { get; set; }
    }
}
