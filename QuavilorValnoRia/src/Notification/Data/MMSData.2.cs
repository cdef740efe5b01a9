/*
 * Serializable record of a file name, display name, text and integer type; the parameterless
 * constructor starts the strings empty instead of null and the type at zero.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class MMSData
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string DisplayFileName { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public int Type { get; set; }

        public MMSData()
        {
            FileName = "";
            DisplayFileName = "";
            Text = "";
            Type = 0;
        }
    }
}
