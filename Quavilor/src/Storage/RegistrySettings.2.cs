/*
 * Static helpers read, write and delete string and DWORD values under the LocalMachine,
 * CurrentUser, Users and ClassesRoot hives. Each public method fixes the hive and value kind and
 * forwards to a private worker, GetValue, SetValue, DeleteSubKey or DeleteValue, which opens the
 * base key through OpenView, makes one registry call and logs any exception instead of throwing
 * it. Readers therefore return a fallback, string.Empty or -1, when the key or value is missing or
 * the read fails, while writers and deleters give the caller no sign of failure. Every call opens
 * and disposes its own keys; nothing is kept between calls.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Microsoft.Win32;

namespace Quavilor.Storage
{
    public class RegistrySettings
    {
        /// <summary>
        /// LocalMachine 하이브에서 subkey 지정한 값에서 String 반환
        /// </summary>
        public static string GetLocalMachineString(string subkey, string valueName)
        {
            // Stays empty when GetValue returns null, so a missing value reads the same as a
            // stored empty string.
            string ret = string.Empty;
            var ob = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (ob != null)
            {
                ret = Convert.ToString(ob);
            }

            return ret;
        }

        /// <summary>
        /// LocalMachine 하이브에서 subkey일 때 String 설정
        /// </summary>
        public static void SetLocalMachineString(string subkey, string valueName, string value)
        {
            // SetValue creates the subkey when it is missing; writing under LocalMachine usually
            // needs administrator rights, and a denied write is only logged.
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// LocalMachine 하이브에서 subkey 지정한 값에서 DWord 반환
        /// </summary>
        public static int GetLocalMachineDWord(string subkey, string valueName)
        {
            // -1 marks missing or unreadable, so it cannot be told apart from a stored DWORD of
            // 0xFFFFFFFF, which the registry API returns as -1.
            int ret = -1;
            var ob = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (ob != null)
            {
                // Convert.ToInt32 also parses a numeric string value such as "12"; a non-numeric
                // or out-of-range value throws here, outside GetValue's try, so that exception
                // reaches the caller.
                ret = Convert.ToInt32(ob);
            }

            return ret;
        }

        /// <summary>
        /// LocalMachine 하이브에서 subkey일 때 DWord 설정
        /// </summary>
        public static void SetLocalMachineDWord(string subkey, string valueName, int value)
        {
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// LocalMachine 하이브에서 subkey 지움
        /// </summary>
        public static void DeleteLocalMachineSubkey(string subkey)
        {
            DeleteSubKey(RegistryHive.LocalMachine, subkey);
        }

        /// <summary>
        /// LocalMachine 하이브에서 valueName 지움
        /// </summary>
        public static void DeleteLocalMachineValue(string subkey, string valueName)
        {
            DeleteValue(RegistryHive.LocalMachine, subkey, valueName);
        }

        /// <summary>
        /// CurrentUser 하이브에서 subkey 지정한 값에서 string 반환
        /// </summary>
        public static string GetCurrentUserString(string subkey, string valueName)
        {
            string ret = string.Empty;
            var ob = GetValue(RegistryHive.CurrentUser, subkey, valueName);
            if (ob != null)
            {
                ret = Convert.ToString(ob);
            }

            return ret;
        }

        /// <summary>
        /// CurrentUser 하이브에서 subkey 지정한 값에서 dword 반환
        /// </summary>
        public static int GetCurrentUserDWord(string subkey, string valueName)
        {
            int ret = -1;
            var ob = GetValue(RegistryHive.CurrentUser, subkey, valueName);
            if (ob != null)
            {
                // Same fallback and conversion rules as GetLocalMachineDWord, read from the
                // current user's hive.
                ret = Convert.ToInt32(ob);
            }

            return ret;
        }

        /// <summary>
        /// Users 하이브에서 subkey 지정한 값에서 String 반환
        /// </summary>
        public static string GetUserString(string subkey, string valueName)
        {
            string ret = string.Empty;
            // Under the Users hive, subkey has to begin with a user's SID or ".DEFAULT", since the
            // direct children there are per-user hives.
            var ob = GetValue(RegistryHive.Users, subkey, valueName);
            if (ob != null)
            {
                ret = Convert.ToString(ob);
            }

            return ret;
        }

        /// <summary>
        /// Users 하이브에서 subkey일 때 String 설정
        /// </summary>
        public static void SetUserString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Users 하이브에서 subkey 지정한 값에서 DWord 반환
        /// </summary>
        public static int GetUserDWord(string subkey, string valueName)
        {
            int ret = -1;
            var ob = GetValue(RegistryHive.Users, subkey, valueName);
            if (ob != null)
            {
                ret = Convert.ToInt32(ob);
            }

            return ret;
        }

        /// <summary>
        /// Users 하이브에서 subkey일 때 DWord 설정
        /// </summary>
        public static void SetUserDWord(string subkey, string valueName, int value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// ClassesRoot 하이브에서 subkey 지정한 값에서 String 반환
        /// </summary>
        public static string GetClassString(string subkey, string valueName)
        {
            string ret = string.Empty;
            var ob = GetValue(RegistryHive.ClassesRoot, subkey, valueName);
            if (ob != null)
            {
                ret = Convert.ToString(ob);
            }

            return ret;
        }

        /// <summary>
        /// ClassesRoot 하이브에서 subkey일 때 String 설정
        /// </summary>
        public static void SetClassString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.ClassesRoot, subkey, valueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Open Registry view
        /// </summary>
        private static RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey ret = null;
            // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process running under WOW64, so
            // either check makes a 32-bit process on 64-bit Windows use the native 64-bit keys
            // rather than the WOW6432Node copies.
            bool iswow64 = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            if (Environment.Is64BitOperatingSystem || iswow64)
            {
                ret = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            }
            else
            {
                ret = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
            }
            return ret;
        }

        /// <summary>
        /// Registry에서 값 읽기
        /// </summary>
        private static object GetValue(RegistryHive registryHive, string subKey, string valueName)
        {
            object ret = null;
            try
            {
                using (RegistryKey view = OpenView(registryHive))
                {
                    // OpenSubKey opens read-only and returns null for a missing key; ret then
                    // stays null and the public reader falls back to its default.
                    using (RegistryKey openSubKey = view.OpenSubKey(subKey))
                    {
                        if (openSubKey != null)
                        {
                            // Returns null when the value name is absent; a REG_EXPAND_SZ value
                            // comes back with its environment variables expanded.
                            ret = openSubKey.GetValue(valueName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }

            return ret;
        }

        /// <summary>
        /// Registry에서 값 설정
        /// </summary>
        private static void SetValue(RegistryHive registryHive, string subKey, string valueName, object value, RegistryValueKind valueKind)
        {
            try
            {
                using (RegistryKey view = OpenView(registryHive))
                {
                    // CreateSubKey opens the key writable and creates it, with any missing parent
                    // keys, if absent, so one Set call can build a whole path.
                    using (RegistryKey openSubKey = view.CreateSubKey(subKey))
                    {
                        if (openSubKey != null)
                        {
                            // valueKind fixes the stored type: an int with DWord stores a 32-bit
                            // number, a string with String stores REG_SZ.
                            openSubKey.SetValue(valueName, value, valueKind);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }
        }

        private static void DeleteSubKey(RegistryHive registryHive, string subkey)
        {
            try
            {
                using (RegistryKey view = OpenView(registryHive))
                {
                    // Only an empty key can be deleted; RegistryKey.DeleteSubKey throws when the
                    // key has children or does not exist, and both cases land in the catch.
                    view.DeleteSubKey(subkey);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }
        }

        private static void DeleteValue(RegistryHive registryHive, string subkey, string valueName)
        {
            try
            {
                using (RegistryKey view = OpenView(registryHive))
                {
                    // The second argument opens the key writable, which DeleteValue needs; a
                    // read-only handle would make the delete throw.
                    using (RegistryKey openSubKey = view.OpenSubKey(subkey, true))
                    {
                        if (openSubKey != null)
                        {
                            // A missing value name throws and is only logged, so deleting an
                            // absent value returns normally to the caller.
                            openSubKey.DeleteValue(valueName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }
        }
    }
}
