/*
 * Holds the file and text details of one MMS attachment as a data contract, so a list of them can
 * be serialized.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class MMSData //mms attatchments file info
    {   
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string DisplayFileName { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public int Type { get; set; } // -1 = none, 0 = image, 1 = video, 2 = audio, 3 = vcard


        /// <summary>
        /// Starts every string as "" instead of null, so a fresh instance serializes empty values,
        /// and Type starts at 0.
        /// </summary>
        public MMSData()
        {
            FileName = "";
            DisplayFileName = "";
            Text = "";
            Type = 0;
        }
    }
}
