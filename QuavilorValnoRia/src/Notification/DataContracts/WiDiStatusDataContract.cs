/*
 * WiDi status carried in a message body: a status string and a group name, with a constructor that
 * sets nothing.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class WiDiStatusDataContract
    {
        public WiDiStatusDataContract()
        {
        }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }
    }
}
