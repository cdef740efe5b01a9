/*
 * Exposes session and authentication state as static properties over named local settings. Each
 * getter turns a missing value into a default, and each setter writes straight through. The
 * setters of IsDisplayOn, IsRunningScreeSaver and AuthenticationStartedTicks also call
 * ValnoRiaSettings.SignalDataChanged with the setting name; the others write without it.
 * CdfStageAuthentication reads IsDisplayOn and IsRunningScreeSaver to decide whether to start
 * unlock authentication, and writes AuthenticationProcess and AuthenticationStartedTicks while
 * credentials are collected. Values are stored boxed, so each getter's cast has to match the type
 * its setter stores.
 */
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
    public sealed partial class AuthenticationLocalSettings
    {

        public static bool IsDisplayOn
        {
            // A missing value reads as true, so the display is treated as on until something
            // stores false.
            get { return (LocalSettings.GetLocalSettings("IsDisplayOn") == null) || (bool)LocalSettings.GetLocalSettings("IsDisplayOn"); }
            // The change is signalled under the setting's own name, after the value is written.
            set { LocalSettings.SetLocalSettings("IsDisplayOn", value); ValnoRiaSettings.SignalDataChanged("IsDisplayOn"); }
        }


        public static bool IsSessionLock
        {
            // A missing value reads as false; the same default applies to the other flags here
            // except IsDisplayOn and IsGearPopupNeeded.
            get { return (LocalSettings.GetLocalSettings("IsSessionLock") != null) && (bool)LocalSettings.GetLocalSettings("IsSessionLock"); }
            // Writes without a change signal.
            set { LocalSettings.SetLocalSettings("IsSessionLock", value); }
        }

        public static bool IsRunningScreeSaver
        {
            // A missing value reads as false, so the screen saver counts as not running until true
            // is stored.
            get { return (LocalSettings.GetLocalSettings("IsRunningScreeSaver") != null) && (bool)LocalSettings.GetLocalSettings("IsRunningScreeSaver"); }
            // Signals after writing, as IsDisplayOn does; CdfStageAuthentication reads the two
            // together before starting unlock authentication.
            set { LocalSettings.SetLocalSettings("IsRunningScreeSaver", value); ValnoRiaSettings.SignalDataChanged("IsRunningScreeSaver"); }
        }


        public static bool IsTermsAndConditionsAgreed
        {
            // A missing value reads as false, so agreement counts only once true has been stored.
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
                // Stored as an int rather than the enum; the getter casts it back.
                LocalSettings.SetLocalSettings("AuthenticationProcess", (int)value);
            }
        }

        public static int LogonIdleTime
        {
            get
            {
                if (LocalSettings.GetLocalSettings("LogonIdleTime") != null)
                {
                    // The setter stores an int, so this unboxing cast matches; a missing value
                    // gives 0.
                    return (int)LocalSettings.GetLocalSettings("LogonIdleTime");
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("LogonIdleTime", value);
            }
        }

        public static long SharedAuthenticationDataReadFileTime
        {
            get
            {
                if (LocalSettings.GetLocalSettings("SharedAuthenticationDataReadFileTime") != null)
                {
                    // The setter stores a long, so the (long) unboxing cast matches; the result is
                    // 0 when nothing has been stored.
                    return (long)(LocalSettings.GetLocalSettings("SharedAuthenticationDataReadFileTime"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("SharedAuthenticationDataReadFileTime", value);
            }
        }

        public static long AuthenticationStartedTicks
        {
            get
            {
                // Holds DateTime.Now.Ticks when CdfStageAuthentication writes it; 0 means nothing
                // has been stored.
                if (LocalSettings.GetLocalSettings("AuthenticationStartedTicks") != null)
                {
                    return (long)(LocalSettings.GetLocalSettings("AuthenticationStartedTicks"));
                }
                return 0;
            }
            set
            {
                LocalSettings.SetLocalSettings("AuthenticationStartedTicks", value);
                // The change is signalled only after the new value is written.
                ValnoRiaSettings.SignalDataChanged("AuthenticationStartedTicks");
            }
        }

        public static bool IsGearPopupNeeded
        {
            // A missing value reads as true, so the popup is shown until false is stored.
            get { return (LocalSettings.GetLocalSettings("IsGearPopupNeeded") == null) || (bool)LocalSettings.GetLocalSettings("IsGearPopupNeeded"); }
            // Writes without a change signal.
            set { LocalSettings.SetLocalSettings("IsGearPopupNeeded", value); }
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
                // Stored as given; the getter maps anything that is not a string to an empty
                // string.
                LocalSettings.SetLocalSettings("PhoneCompanionUsbId", value);
            }
        }
    }
}
