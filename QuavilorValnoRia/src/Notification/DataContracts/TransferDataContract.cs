/*
 * Announces a transfer to the phone: content type, title and body text, option flags, and the list
 * of files under the JSON name fileDatas.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class TransferDataContract
    {
        [DataMember(Name = "contentType")]
        public string ContentType {get; set;}

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        /// <summary>
        /// The JSON name is spelled isDefered; changing it changes the field name on the wire.
        /// </summary>
        [DataMember(Name = "isDefered")]
        public bool IsDefered { get; set; }

        [DataMember(Name = "isAutomationTest")]
        public bool IsAutomationTest { get; set; }

        [DataMember(Name = "needConnection")]
        public bool NeedConnection { get; set; }

        [DataMember(Name = "fileDatas")]
        public List<FileDataContract> FileInformations { get; set; }
    }
}
