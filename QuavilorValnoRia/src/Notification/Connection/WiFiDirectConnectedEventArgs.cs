using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    /// <summary>
    /// Data contract raised when the Wi-Fi Direct link is up; LocalHostName is the PC's address on
    /// that link and is its only member.
    /// </summary>
    [DataContract]
    public class WiFiDirectConnectedEventArgs
    {
        [DataMember]
        public string LocalHostName { get; set; }
    }
}
