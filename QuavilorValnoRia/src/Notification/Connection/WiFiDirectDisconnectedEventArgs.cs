/*
 * Data contract carrying the reason for a Wi-Fi Direct disconnect, fixed at construction.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    [DataContract]
    public class WiFiDirectDisconnectedEventArgs
    {
        [DataMember]
        public WiFiDirectDisconnectReason Reason { get; set; }

        public WiFiDirectDisconnectedEventArgs(WiFiDirectDisconnectReason reason)
        {
            Reason = reason;
        }

    }
}
