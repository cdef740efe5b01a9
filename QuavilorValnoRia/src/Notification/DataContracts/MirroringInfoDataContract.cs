/*
 * Mirroring control details for the phone: command type, host name, main port, and a section
 * version that ToMirroringJsonString sets to 2.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class MirroringInfoDataContract
    {
        [DataMember(Name = "cmdType")]
        public string CmdType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "mainPortNum")]
        public int MainPortNum { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
