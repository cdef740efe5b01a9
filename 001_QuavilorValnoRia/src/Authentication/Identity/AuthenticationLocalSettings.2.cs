using System;
using System.Collections.Generic;
using Quavilor.Data.Json;
using Quavilor.Storage;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Local settings used during authentication.
    /// </summary>
    public sealed class AuthenticationLocalSettings
    {

        public static bool IsDisplayOn
        {
            // A missing value reads as true, so the display is treated as on until something
            // stores false.
            get { return (LocalSettings.GetLocalSettings("IsDisplayOn") == null) || (bool)LocalSettings.GetLocalSettings("IsDisplayOn"); }
            set { LocalSettings.SetLocalSettings("IsDisplayOn", value); ValnoRiaSettings.SignalDataChanged("IsDisplayOn"); }
        }


        public static bool IsSessionLock
        {
            // A missing value reads as false; the same default applies to the other flags here
            // except IsDisplayOn and IsGearPopupNeeded.
            get { return (LocalSettings.GetLocalSettings("IsSessionLock") != null) && (bool)LocalSettings.GetLocalSettings("IsSessionLock"); }
            set { LocalSettings.SetLocalSettings("IsSessionLock", value); }
        }

        public static bool IsRunningScreeSaver
        {
            get { return (LocalSettings.GetLocalSettings("IsRunningScreeSaver") != null) && (bool)LocalSettings.GetLocalSettings("IsRunningScreeSaver"); }
            set { LocalSettings.SetLocalSettings("IsRunningScreeSaver", value); ValnoRiaSettings.SignalDataChanged("IsRunningScreeSaver"); }
        }


        public static bool IsTermsAndConditionsAgreed
        {
            get { return (LocalSettings.GetLocalSettings("IsTermsAndConditionsAgreed") != null) && (bool)LocalSettings.GetLocalSettings("IsTermsAndConditionsAgreed"); }
            set { LocalSettings.SetLocalSettings("IsTermsAndConditionsAgreed", value); }
        }

        public static AuthenticationProcessType AuthenticationProcess
        {
            get
            {
                AuthenticationProcessType retValue = AuthenticationProcessType.None;
                if (LocalSettings.GetLocalSettings("AuthenticationProcess") != null)
                {
                    // The setter stores the enum as int, so this cast unboxes an int into the
                    // enum; a missing value gives None.
                    retValue = (AuthenticationProcessType)LocalSettings.GetLocalSettings("AuthenticationProcess");
                }
                return retValue;
            }
            set
            {
                LocalSettings.SetLocalSettings("AuthenticationProcess", (int)value);
            }
        }

        public static int LogonIdleTime
        {
            get
            {
                if (LocalSettings.GetLocalSettings("LogonIdleTime") != null)
                {
                    return (int)LocalSettings.GetLocalSettings("LogonIdleTime");
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("LogonIdleTime", value);
            }
        }

        public static AuthenticatedDeviceInfo AuthenticatedDevice
        {
            get
            {
                try
                {
                    if (LocalSettings.GetLocalSettings("AuthenticatedDevice") != null)
                    {

                        // Corrupt or incompatible stored JSON is caught and logged, and the getter
                        // returns null as if nothing were stored.
                        return JsonDataSerializer.Deserialize<AuthenticatedDeviceInfo>((string)LocalSettings.GetLocalSettings("AuthenticatedDevice"));
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex);
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    String serialized = JsonDataSerializer.Serialize(value);

                    LocalSettings.SetLocalSettings("AuthenticatedDevice", serialized);

                }
                else
                {
                    // Storing null rather than an empty string keeps the getter's null check
                    // working.
                    LocalSettings.SetLocalSettings("AuthenticatedDevice", null);

                }
            }
        }


        public static long SharedAuthenticationDataReadFileTime
        {
            get
            {
                if (LocalSettings.GetLocalSettings("SharedAuthenticationDataReadFileTime") != null)
                {
                    return (long)(LocalSettings.GetLocalSettings("SharedAuthenticationDataReadFileTime"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("SharedAuthenticationDataReadFileTime", value);
            }
        }

        public static long LaunchTicks
        {
            get
            {
                if (LocalSettings.GetLocalSettings("LaunchTicks") != null)
                {
                    return (long)(LocalSettings.GetLocalSettings("LaunchTicks"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("LaunchTicks", value);
                ValnoRiaSettings.SignalDataChanged("LaunchTicks");
            }
        }

        public static long SuspendingTicks
        {
            get
            {
                if (LocalSettings.GetLocalSettings("SuspendingTicks") != null)
                {
                    return (long)(LocalSettings.GetLocalSettings("SuspendingTicks"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("SuspendingTicks", value);
                ValnoRiaSettings.SignalDataChanged("SuspendingTicks");
            }
        }


        public static long AuthenticationStartedTicks
        {
            get
            {
                if (LocalSettings.GetLocalSettings("AuthenticationStartedTicks") != null)
                {
                    return (long)(LocalSettings.GetLocalSettings("AuthenticationStartedTicks"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("AuthenticationStartedTicks", value);
                ValnoRiaSettings.SignalDataChanged("AuthenticationStartedTicks");
            }
        }

        public static bool IsGearPopupNeeded
        {
            // A missing value reads as true, so the popup is shown until false is stored.
            get { return (LocalSettings.GetLocalSettings("IsGearPopupNeeded") == null) || (bool)LocalSettings.GetLocalSettings("IsGearPopupNeeded"); }
            set { LocalSettings.SetLocalSettings("IsGearPopupNeeded", value); }
        }
        
        public static List<CompanionDeviceInfo> AppCompanionDevices
        {
            get
            {
                try
                {
                    List<CompanionDeviceInfo> retValue = new List<CompanionDeviceInfo>();

                    if (LocalSettings.GetLocalSettings("AppCompanionDevices") != null)
                    {
                        // Each item is rebuilt through the constructor, so only DeviceId,
                        // DeviceFriendlyName and Configuration survive the round trip.
                        foreach (CompanionDeviceInfo item in JsonDataSerializer.Deserialize<List<CompanionDeviceInfo>>((string)LocalSettings.GetLocalSettings("AppCompanionDevices")))
                        {
                            retValue.Add(new CompanionDeviceInfo(item.DeviceId, item.DeviceFriendlyName, item.Configuration));
                        }
                        foreach (CompanionDeviceInfo item in retValue)
                        {
                            // Every loaded configuration is forced to version 11 regardless of
                            // what was stored; changing stored versions has no effect on what
                            // callers read.
                            item.Configuration.Version = 11;
                        }

                        return retValue;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex);
                }
                // Any failure, or no stored list, yields a new empty list, never null, so callers
                // can iterate without a check.
                return new List<CompanionDeviceInfo>();
            }
            set
            {
                // The getter returns a fresh list each time; changes to it are kept only by
                // assigning the whole list back through this setter.
                if (value != null)
                {
                    String serialized = JsonDataSerializer.Serialize(value);
                    LocalSettings.SetLocalSettings("AppCompanionDevices", serialized);
                }
                else
                {
                    LocalSettings.SetLocalSettings("AppCompanionDevices", null);
                }
            }
        }

        public static string PhoneCompanionUsbId
        {
            get
            {
                // A missing or non-string value reads as an empty string, never null.
                string retValue = LocalSettings.GetLocalSettings("PhoneCompanionUsbId") as string;
                if (retValue == null)
                {
                    retValue = string.Empty;
                }
                return retValue;
            }
            set
            {
                LocalSettings.SetLocalSettings("PhoneCompanionUsbId", value);
            }
        }
    }
}
