/*
 * A static facade over the app's local key/value settings for the phone connection. Each property
 * reads its key with a fallback default and writes the value straight back. Setting the connection
 * type raises ConnectionTypeChanged. Setting either port records the key name in DataChangedKey
 * and then signals ApplicationData's data change, so DataChanged handlers can read which setting
 * changed.
 */
using System;
using Quavilor.Storage;
using Windows.Storage;
using System.Runtime.CompilerServices;

namespace Quavilor.ValnoRia
{
    public sealed class ValnoRiaSettings
    {
        public static event EventHandler<ValnoRiaConnectionType> ConnectionTypeChanged;

        public const int NetWorkAdvertisingPortNumber = 45919;

        public const int NetWorkReceivingPortNumber = 45920;

        public const int DefaultAuthenticationPortNumber = 45921;

        public const int DefaultNotificationPortNumber = 45922;

        public const string UsbRemoteAddress = "127.0.0.1";

        public static ValnoRiaConnectionType ValnoRiaConnectionType
        {
            get
            {
                // Stored as an int; a missing value falls back to 0 and is cast to the enum.
                return (ValnoRiaConnectionType)(LocalSettings.GetLocalSettings("ValnoRiaConnectionType") ?? 0);
            }
            set
            {
                LocalSettings.SetLocalSettings("ValnoRiaConnectionType", (int)value);
                // Raised on every set, even when the value is unchanged. The sender is null
                // because the event is static.
                ConnectionTypeChanged?.Invoke(null, value);
            }
        }

        public static string PhoneDeviceName
        {
            get { return (string)LocalSettings.GetLocalSettings("PhoneDeviceName") ?? String.Empty; }
            set { LocalSettings.SetLocalSettings("PhoneDeviceName", value); }
        }

        public static ulong LocalBluetoothAddress
        {
            // A missing key yields 0. The unboxing cast expects the stored object to be a ulong.
            get { return (ulong)(LocalSettings.GetLocalSettings("LocalBluetoothAddress") ?? 0UL); }
            set { LocalSettings.SetLocalSettings("LocalBluetoothAddress", value); }
        }

        public static int AuthenticationPortNumber
        {
            // Both null and a stored 0 fall back to the default, so after storing 0 the getter
            // returns 45921. The setting is read up to three times.
            get { return (int)(LocalSettings.GetLocalSettings("AuthenticationPortNumber") == null || (int)LocalSettings.GetLocalSettings("AuthenticationPortNumber") == 0 ? DefaultAuthenticationPortNumber : LocalSettings.GetLocalSettings("AuthenticationPortNumber")); }
            set { LocalSettings.SetLocalSettings("AuthenticationPortNumber", value); SignalDataChanged("AuthenticationPortNumber"); }
        }

        public static int NotificationPortNumber
        {
            get { return (int)(LocalSettings.GetLocalSettings("NotificationPortNumber") == null || (int)LocalSettings.GetLocalSettings("NotificationPortNumber") == 0 ? DefaultNotificationPortNumber : LocalSettings.GetLocalSettings("NotificationPortNumber")); }
            set { LocalSettings.SetLocalSettings("NotificationPortNumber", value); SignalDataChanged("NotificationPortNumber"); }
        }

        public static string DataChangedKey
        {
            get { return (string)LocalSettings.GetLocalSettings("DataChangedKey") ?? String.Empty; }
            set { LocalSettings.SetLocalSettings("DataChangedKey", value); }
        }

        /// <summary>
        /// The key is stored before signalling so that handlers reacting to the signal see the new
        /// key. In this code only the two port setters call it.
        /// </summary>
        public static void SignalDataChanged(string keyName)
        {
            DataChangedKey = keyName;
            ApplicationData.Current.SignalDataChanged();
        }
    }
}
