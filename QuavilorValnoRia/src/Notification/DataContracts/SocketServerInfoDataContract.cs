/*
 * Socket server details for phones at protocol 10 or later: a type string such as "FILE_SHARE", an
 * address and a port.
 */
using System;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract]
    public class SocketServerInfoDataContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }
    }
}
