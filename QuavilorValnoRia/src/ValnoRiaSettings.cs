using System;
using Quavilor.Storage;
using Windows.Storage;

namespace Quavilor.ValnoRia
{
    /// <summary>
    /// Static settings kept in local application data, each under its own property name via nameof.
    /// Renaming a property therefore leaves its stored value behind under the old key.
    /// </summary>
    public sealed class ValnoRiaSettings
    {
        // below two needs to be the same as ValnoRia
        public const int NetWorkAdvertisingPortNumber = 45919;
        public const int NetWorkReceivingPortNumber = 45920;

        /// <summary>
        /// The port getters return these when nothing is stored or the stored value is 0.
        /// </summary>
        public const int DefaultAuthenticationPortNumber = 45921;
        public const int DefaultNotificationPortNumber = 45922;
        public const string UsbRemoteAddress = "127.0.0.1";

        public static event EventHandler<ValnoRiaConnectionType> ConnectionTypeChanged;
        public static event EventHandler<ValnoRiaShowNotificationType> ShowNotificationTypeChanged;
        public static event EventHandler<ValnoRiaDisplayModeType> DisplayModeTypeChanged;

        public static ValnoRiaConnectionType ValnoRiaConnectionType
        {
            get
            {
                // The setter always stores an int, so this unboxing only holds while nothing else
                // writes a value of another type under this key.
                int? connectionType = (int?)LocalSettings.GetLocalSettings(nameof(ValnoRiaConnectionType));
                if (connectionType is null)
                {
                    // An unset value reads as 0, so the enum member with value 0 is the default
                    // connection type.
                    connectionType = 0;
                }

                return (ValnoRiaConnectionType)connectionType;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(ValnoRiaConnectionType), (int)value);
                // Raised after the value is stored, so handlers that read the property see the new
                // value. The sender is null because the event is static.
                ConnectionTypeChanged?.Invoke(null, value);
            }
        }

        public static ValnoRiaShowNotificationType ValnoRiaShowNotificationType
        {
            get
            {
                int? showNotificationType = (int?)LocalSettings.GetLocalSettings(nameof(ValnoRiaShowNotificationType));
                if (showNotificationType is null)
                {
                    showNotificationType = 0;
                }

                return (ValnoRiaShowNotificationType)showNotificationType;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(ValnoRiaShowNotificationType), (int)value);
                ShowNotificationTypeChanged?.Invoke(null, value);
            }
        }

        public static ValnoRiaDisplayModeType ValnoRiaDisplayModeType
        {
            get
            {
                int? displayModeType = (int?)LocalSettings.GetLocalSettings(nameof(ValnoRiaDisplayModeType));
                if (displayModeType is null)
                {
                    displayModeType = 0;
                }

                return (ValnoRiaDisplayModeType)displayModeType;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(ValnoRiaDisplayModeType), (int)value);
                DisplayModeTypeChanged?.Invoke(null, value);
            }
        }

        public static string PhoneDeviceName
        {
            get
            {
                string phoneDeviceName = (string)LocalSettings.GetLocalSettings(nameof(PhoneDeviceName));
                if (phoneDeviceName == null)
                {
                    // An unset name reads as an empty string, never null.
                    phoneDeviceName = string.Empty;
                }

                return phoneDeviceName;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(PhoneDeviceName), value);
            }
        }

        public static ulong LocalBluetoothAddress
        {
            get
            {
                ulong? localBluetoothAddress = (ulong?)LocalSettings.GetLocalSettings(nameof(LocalBluetoothAddress));
                if (localBluetoothAddress is null)
                {
                    // 0 stands for no stored address.
                    localBluetoothAddress = 0;
                }

                return (ulong)localBluetoothAddress;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(LocalBluetoothAddress), value);
            }
        }

        public static int AuthenticationPortNumber
        {
            get
            {
                int? authenticationPortNumber = (int?)LocalSettings.GetLocalSettings(nameof(AuthenticationPortNumber));
                // 0 counts as unset, so storing 0 reads back as the default port.
                if (authenticationPortNumber == null || authenticationPortNumber == 0)
                {
                    authenticationPortNumber = DefaultAuthenticationPortNumber;
                }

                return (int)authenticationPortNumber;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(AuthenticationPortNumber), value);
                // Unlike the enum settings, port changes raise no in-process event. Other
                // processes learn of them through the application data change signal.
                SignalDataChanged(nameof(AuthenticationPortNumber));
            }
        }

        public static int NotificationPortNumber
        {
            get
            {
                int? notificationPortNumber = (int?)LocalSettings.GetLocalSettings(nameof(NotificationPortNumber));
                if (notificationPortNumber == null || notificationPortNumber == 0)
                {
                    notificationPortNumber = DefaultNotificationPortNumber;
                }

                return (int)notificationPortNumber;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(NotificationPortNumber), value);
                SignalDataChanged(nameof(NotificationPortNumber));
            }
        }

        // See more information about SignalDataChanged: https://docs.microsoft.com/en-us/windows/uwp/launch-resume/handle-minimum-resources-with-extended-execution
        public static string DataChangedKey
        {
            get
            {
                string dataChangedKey = (string)LocalSettings.GetLocalSettings(nameof(DataChangedKey));
                if (dataChangedKey == null)
                {
                    dataChangedKey = string.Empty;
                }

                return dataChangedKey;
            }

            set
            {
                LocalSettings.SetLocalSettings(nameof(DataChangedKey), value);
            }
        }

        // Call this method when some settings have updated in OOP to let FGAP know to update those settings since FGAP will not
        // be notified if these settings are changed when FGAP is in suspended state.
        public static void SignalDataChanged(string keyName)
        {
            // The key must be written before signalling so a DataChanged handler can read which
            // setting changed. Only the last key is kept, so two changes before a handler runs
            // report only the second.
            DataChangedKey = keyName;
            ApplicationData.Current.SignalDataChanged();
        }
    }
}
