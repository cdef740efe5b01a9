/*
 * Wi-Fi Direct link states as a DataContract enum: None at 0, then discovery, connection outcome
 * and closing.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    [DataContract]
    public enum WiFiDirectStatus
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        DiscoverStarted = 1,
        [EnumMember]
        Connected = 2, // Wi-Fi Direct Pairing 성공
        [EnumMember]
        ConnectionFailed = 3, // Wi-Fi Direct Pairing 실패
        [EnumMember]
        ConnectionClosed = 4,
    }
}
