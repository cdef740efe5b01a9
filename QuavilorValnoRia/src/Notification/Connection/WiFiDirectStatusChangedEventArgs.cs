/*
 * Data contract carrying a new Wi-Fi Direct status, set through the constructor.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    [DataContract]
    public class WiFiDirectStatusChangedEventArgs
    {
        [DataMember]
        public WiFiDirectStatus Status { get; set; }

        public WiFiDirectStatusChangedEventArgs(WiFiDirectStatus status)
        {
            Status = status;
        }


    }
}
