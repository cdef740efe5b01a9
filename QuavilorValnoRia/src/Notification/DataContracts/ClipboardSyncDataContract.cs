/*
 * Carries clipboard sync data, either a sync on/off flag or a typed clip payload with an optional
 * file list. Each constructor sets only its own members, so the rest keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract()]
    public class ClipboardSyncDataContract
    {
        /// <summary>
        /// Type is set to 0, while ClipData and FileList stay null.
        /// </summary>
        public ClipboardSyncDataContract(bool isSync)
        {
            Type = 0;
            IsSync = isSync;
        }

        /// <summary>
        /// IsSync stays false and FileList stays null.
        /// </summary>
        public ClipboardSyncDataContract(int type, string clipData)
        {
            Type = type;
            ClipData = clipData;
        }

        /// <summary>
        /// The list is stored by reference, so later changes to the caller's list show up here.
        /// </summary>
        public ClipboardSyncDataContract(int type, string clipData, List<FileDataContract> fileList)
        {
            Type = type;
            ClipData = clipData;
            FileList = fileList;
        }

        [DataMember(Name = "isSync")]
        public bool IsSync { get; set; }

        [DataMember(Name = "type")]
        public int Type { get; set; }

        [DataMember(Name = "clipData")]
        public string ClipData { get; set; }

        [DataMember(Name = "fileList")]
        public List<FileDataContract> FileList { get; set; }
    }
}
