/*
 * Exposes authentication state as static properties backed by the app's local settings store, one
 * key per property, with JSON text for the object and list values. When a key is missing, getters
 * fall back to null, an empty string, zero or an empty list. The three object and list getters
 * also log and swallow any exception raised while reading. Setters write straight through, and a
 * null object or list is stored as null. LaunchTicks, SuspendingTicks and
 * TargetAuthenticationProtocolVersion also call ValnoRiaSettings.SignalDataChanged after each
 * write.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;
using Quavilor.ValnoRia.Version;
using System;
using System.Collections.Generic;
using Windows.Storage;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public sealed partial class AuthenticationLocalSettings
    {
        /// <summary>
        /// Stored as a JSON string; a missing key returns null, and so does a failed read once it
        /// has been logged.
        /// </summary>
        public static AuthenticatedDeviceInfo AuthenticatedDevice
        {
            get
            {
                try
                {
                    var ret = LocalSettings.GetLocalSettings("AuthenticatedDevice");
                    if (ret != null) return JsonDataSerializer.Deserialize<AuthenticatedDeviceInfo>((string)ret);
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e,
                                              "AuthenticatedDevice");
                }
                return null;
            }

            set
            {
                // A null value is passed to the store as null instead of being serialized.
                if (value != null)
                {
                    String serializedString = JsonDataSerializer.Serialize<AuthenticatedDeviceInfo>(value);
                    LocalSettings.SetLocalSettings("AuthenticatedDevice", serializedString);
                }
                else LocalSettings.SetLocalSettings("AuthenticatedDevice", null);
            }
        }

        public static String LastConnectedDeviceId
        {
            // A missing or non-string value reads as an empty string, so callers never get null
            // here.
            get { return LocalSettings.GetLocalSettings("LastConnectedDeviceId") as string ?? string.Empty; }
            set { LocalSettings.SetLocalSettings("LastConnectedDeviceId", value); }
        }

        public static Int64 LaunchTicks
        {
            get
            {
                // The unboxing cast needs an Int64 in the store; a boxed value of any other type
                // throws InvalidCastException, which is not caught here.
                if (LocalSettings.GetLocalSettings("LaunchTicks") != null) return (Int64)LocalSettings.GetLocalSettings("LaunchTicks");
                else return 0;
            }

            set
            {
                LocalSettings.SetLocalSettings("LaunchTicks", value);
                // The value is written before the change signal, so listeners that read it see the
                // new value.
                ValnoRiaSettings.SignalDataChanged("LaunchTicks");
            }
        }

        public static Int64 SuspendingTicks
        {
            get
            {
                if (LocalSettings.GetLocalSettings("SuspendingTicks") != null) return (Int64)LocalSettings.GetLocalSettings("SuspendingTicks");
                else return 0;
            }

            set
            {
                LocalSettings.SetLocalSettings("SuspendingTicks", value);
                ValnoRiaSettings.SignalDataChanged("SuspendingTicks");
            }
        }

        /// <summary>
        /// Each read rebuilds the stored devices through the CompanionDeviceInfo constructor rather
        /// than returning the deserialized objects as they are.
        /// </summary>
        public static List<CompanionDeviceInfo> AppCompanionDevices
        {
            get
            {
                try
                {
                    List<CompanionDeviceInfo> appCompanionDevices = new List<CompanionDeviceInfo>();
                    if (LocalSettings.GetLocalSettings("AppCompanionDevices") != null)
                    {
                        var companions = JsonDataSerializer.Deserialize<List<CompanionDeviceInfo>>((string)LocalSettings.GetLocalSettings("AppCompanionDevices"));
                        foreach (CompanionDeviceInfo cd in companions)
                        {
                            // To prevent using default version as PC Version.
                            CompanionDeviceInfo cdInfo = new CompanionDeviceInfo(cd.DeviceId, cd.DeviceFriendlyName, cd.Configuration, cd.UsbId);
                            // When the stored entry has no Settings, the constructor's default
                            // Settings on the new object are kept.
                            cdInfo.Settings = cd.Settings != null ? cd.Settings : cdInfo.Settings;
                            appCompanionDevices.Add(cdInfo);
                        }

                        foreach(CompanionDeviceInfo cd in appCompanionDevices)
                        {
                            // Every returned device's Configuration.Version is overwritten with
                            // the current PC version, so a version saved in the store never
                            // survives a read; if this throws, the catch below returns an empty
                            // list and no devices are returned.
                            cd.Configuration.Version = AuthenticationVersion.Create().GetPCVersion();
                        }

                        return appCompanionDevices;
                    }
                }

                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e,
                                              "AppCompanionDevices");
                }
                // Reached when the key is missing or an exception has been logged.
                return new List<CompanionDeviceInfo>();
            }

            set
            {
                if (value != null)
                {
                    String serializedString = JsonDataSerializer.Serialize<List<CompanionDeviceInfo>>(value);
                    LocalSettings.SetLocalSettings("AppCompanionDevices", serializedString);
                }
                else LocalSettings.SetLocalSettings("AppCompanionDevices", null);
            }
        }

        /// <summary>
        /// Stored as a composite value keyed by DeviceId, where each entry holds the JSON of one
        /// PushInfo.
        /// </summary>
        public static List<PushInfo> PushInfos
        {
            get
            {
                try
                {
                    List<PushInfo> pushInfos = new List<PushInfo>();
                    if (LocalSettings.GetLocalSettings("PushInfos") != null)
                    {
                        var composite = (ApplicationDataCompositeValue)LocalSettings.GetLocalSettings("PushInfos");
                        foreach (var kvp in composite)
                        {
                            PushInfo p = JsonDataSerializer.Deserialize<PushInfo>((string)kvp.Value);
                            // Only the five properties listed are copied into the new PushInfo
                            // along with its DeviceId; nothing else from the stored entry is
                            // carried over.
                            pushInfos.Add(new PushInfo(p.DeviceId)
                            {
                                SmpPushToken = p.SmpPushToken,
                                SppSecret = p.SppSecret,
                                SmpPushTokenType = p.SmpPushTokenType,
                                FcmServerKey = p.FcmServerKey,
                            });
                        }

                        return pushInfos;
                    }
                }

                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e,
                                              "PushInfos");
                }

                return new List<PushInfo>();
            }
            set
            {
                if ((value != null))
                {
                    var composite = new ApplicationDataCompositeValue();


                    foreach (var pushInfo in value)
                    {
                        // Entries are keyed by DeviceId, so when two items share an id, the later
                        // one overwrites the earlier one and only one is stored.
                        composite[pushInfo.DeviceId] = JsonDataSerializer.Serialize<PushInfo>(pushInfo);
                    }

                    LocalSettings.SetLocalSettings("PushInfos", composite);
                }

                else LocalSettings.SetLocalSettings("PushInfos", null);
            }
        }

        public static string SMPPushToken
        {
            get
            {
                var ret = (string)LocalSettings.GetLocalSettings("SMPPushToken");
                // The direct cast throws if a non-string value is stored; a missing key reads as
                // an empty string.
                if (ret == null) ret = string.Empty; return ret;
            }
            set
            {
                LocalSettings.SetLocalSettings("SMPPushToken", value);
            }
        }

        public static int SMPPushTokenType
        {
            get
            {
                // Needs a boxed int in the store; a missing key reads as 0.
                if (LocalSettings.GetLocalSettings("SMPPushTokenType") != null) return (int)LocalSettings.GetLocalSettings("SMPPushTokenType");
                return 0;
            }

            set
            {
                LocalSettings.SetLocalSettings("SMPPushTokenType", value);
            }
        }

        public static string FCMServerKey
        {
            get
            {
                var ret = (string)LocalSettings.GetLocalSettings("FCMServerKey");
                if (ret == null) ret = string.Empty; return ret;
            }
            set
            {
                LocalSettings.SetLocalSettings("FCMServerKey", value);
            }
        }

        public static string SPPSecret
        {
            get
            {
                var ret = (string)LocalSettings.GetLocalSettings("SPPSecret");
                if (ret == null) ret = string.Empty; return ret;
            }
            set
            {
                LocalSettings.SetLocalSettings("SPPSecret", value);
            }
        }

        public static int TargetAuthenticationProtocolVersion
        {
            get
            {
                if (LocalSettings.GetLocalSettings("TargetAuthenticationProtocolVersion") != null) return (int)LocalSettings.GetLocalSettings("TargetAuthenticationProtocolVersion");
                return 0;
            }

            set
            {
                LocalSettings.SetLocalSettings("TargetAuthenticationProtocolVersion", value);
                // Listeners are signalled only after the new version is stored.
                ValnoRiaSettings.SignalDataChanged("TargetAuthenticationProtocolVersion");
            }
        }
    }
}
