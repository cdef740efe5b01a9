/*
 * Reasons a Wi-Fi Direct link ends, as a DataContract enum with explicit values 0 to 15. Unknown,
 * at 0, is the default of an unset field, and None, at 1, is a separate named value.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.Connection
{
    [DataContract]
    public enum WiFiDirectDisconnectReason
    {
        /// <summary>
        /// Explicit numbers keep casts from stored integers pointing to the same reasons if members
        /// are moved.
        /// </summary>
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        None = 1,
        [EnumMember]
        InitializationFailed = 2,
        [EnumMember]
        PairingFailed = 3,
        [EnumMember]
        ConnectionFailed = 4,
        [EnumMember]
        NotificationSessionDisconnected = 5,
        [EnumMember]
        DeviceWatcherEnumerationCompleted = 6,
        [EnumMember]
        NotificationSessionStopped = 7,
        [EnumMember]
        WidiStopOwnerCommandReceived = 8,
        [EnumMember]
        ConnectionStatusChanged = 9,
        [EnumMember]
        FileShareFinished = 10,
        [EnumMember]
        ClipboardFinished = 11,
        [EnumMember]
        BluetoothDisconnected = 12,
        [EnumMember]
        WiFiDirectStatusChangedFromPhone = 13,
        [EnumMember]
        SocketConnectionFailed = 14,
        [EnumMember]
        FailedTurnOnWiFiFromPhone = 15,
    }
}
