/*
 * Provides static read and write helpers for string and DWORD values under HKLM, HKCU, HKU and
 * HKCR. Every public method goes through one private helper that opens the base key with OpenView,
 * then opens or creates the subkey and reads, writes or deletes. The helpers log exceptions and do
 * not rethrow them, so a failed write or delete looks like a success to the caller. Reads use a
 * default instead: an empty string for strings and -1 for DWORDs.
 */
using System;
using System.Security.Permissions;
using Microsoft.Win32;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Storage
{
    public class RegistrySettings
    {
        #region HKLM (Local Machine)
        /// <summary>
        /// Returns an empty string when the key or value is absent or the read failed, so these
        /// cases cannot be told apart from a stored empty string.
        /// </summary>
        public static string GetLocalMachineString(string subkey, string valueName)
        {
            string result = string.Empty;
            object value = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToString(value);
            }
            return result;
        }
        public static void SetLocalMachineString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.String);
        }
        /// <summary>
        /// Returns -1 when GetValue gives null, so a stored -1 looks the same as a missing value.
        /// Convert.ToInt32 also accepts a numeric string stored under the name.
        /// </summary>
        public static int GetLocalMachineDWord(string subkey, string valueName)
        {
            int result = -1;
            object value = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToInt32(value);
            }
            return result;
        }
        public static void SetLocalMachineDWord(string subkey, string valueName, int value)
        {
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.DWord);
        }
        /// <summary>
        /// Goes to DeleteSubKey, which removes only a key without subkeys; any failure is only
        /// logged.
        /// </summary>
        public static void DeleteLocalMachineSubkey(string subkey)
        {
            DeleteSubKey(RegistryHive.LocalMachine, subkey);
        }
        public static void DeleteLocalMachineValue(string subkey, string valueName)
        {
            DeleteValue(RegistryHive.LocalMachine, subkey, valueName);
        }
        #endregion

        #region HKCU (Current User)
        public static string GetCurrentUserString(string subkey, string valueName)
        {
            string result = string.Empty;
            object value = GetValue(RegistryHive.CurrentUser, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToString(value);
            }
            return result;
        }
        public static int GetCurrentUserDWord(string subkey, string valueName)
        {
            int result = -1;

            object value = GetValue(RegistryHive.CurrentUser, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToInt32(value);
            }
            return result;
        }
        #endregion

        #region HKU (Users)
        /// <summary>
        /// The subkey is relative to HKEY_USERS, so it must start with the name of a per-user key.
        /// </summary>
        public static string GetUserString(string subkey, string valueName)
        {
            string result = string.Empty;
            object value = GetValue(RegistryHive.Users, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToString(value);
            }
            return result;
        }
        public static void SetUserString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.String);
        }
        public static int GetUserDWord(string subkey, string valueName)
        {
            int result = -1;
            object value = GetValue(RegistryHive.Users, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToInt32(value);
            }
            return result;
        }
        public static void SetUserDWord(string subkey, string valueName, int value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.DWord);
        }
        #endregion

        #region HKCR (Classes Root)
        public static string GetClassString(string subkey, string valueName)
        {
            string result = string.Empty;
            object value = GetValue(RegistryHive.ClassesRoot, subkey, valueName);
            if (value != null)
            {
                result = Convert.ToString(value);
            }
            return result;
        }
        public static void SetClassString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.ClassesRoot, subkey, valueName, value, RegistryValueKind.String);
        }
        #endregion

        private static RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey regView;
            // PROCESSOR_ARCHITEW6432 is set only when a 32-bit process runs under WOW64 on 64-bit
            // Windows.
            bool is64BitProcess = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));

            // On 64-bit Windows the 64-bit view is opened, so the helpers below bypass WOW64
            // registry redirection.
            if (Environment.Is64BitOperatingSystem || is64BitProcess)
                regView = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            else
                regView = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);

            return regView;
        }

        /// <summary>
        /// Returns null when the subkey does not exist, the value name is not present, or an
        /// exception such as a permission failure was logged. Every Get method relies on null to
        /// fall back to its default.
        /// </summary>
        private static object GetValue(RegistryHive registryHive, string subKey, string valueName)
        {
            object result = null;
            try
            {
                using (RegistryKey regView = OpenView(registryHive))
                {
                    using (RegistryKey key = regView.OpenSubKey(subKey))
                    {
                        if (key != null)
                        {
                            result = key.GetValue(valueName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing and creates any missing keys along the path.
        /// Writing under HKLM or HKCR without enough rights throws, and the exception is only
        /// logged here.
        /// </summary>
        private static void SetValue(RegistryHive registryHive, string subKey, string valueName, object value, RegistryValueKind valueKind)
        {
            try
            {
                using (RegistryKey regView = OpenView(registryHive))
                {
                    using (RegistryKey key = regView.CreateSubKey(subKey))
                    {
                        if (key != null)
                        {
                            key.SetValue(valueName, value, valueKind);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// RegistryKey.DeleteSubKey throws if the key has child keys or does not exist; both cases
        /// end in the log entry, not at the caller.
        /// </summary>
        private static void DeleteSubKey(RegistryHive registryHive, string subkey)
        {
            try
            {
                using (RegistryKey regView = OpenView(registryHive))
                {
                    regView.DeleteSubKey(subkey);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        private static void DeleteValue(RegistryHive registryHive, string subkey, string valueName)
        {
            try
            {
                using (RegistryKey regView = OpenView(registryHive))
                {
                    // The second argument opens the key writable, which DeleteValue needs. A
                    // missing value name throws and is logged.
                    using (RegistryKey key = regView.OpenSubKey(subkey, true))
                    {
                        if (key != null)
                        {
                            key.DeleteValue(valueName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }
    }
}
