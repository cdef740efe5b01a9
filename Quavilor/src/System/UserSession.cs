using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.SystemServices
{
    /// <summary>
    /// The interactive user's session: lock state and the last signed-in account.
    /// </summary>
    public static class UserSession
    {
        private const string LogonUISubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        private const string LastLoggedOnUserSidValueName = "LastLoggedOnUserSID";
        private const string LogonUIProcessName = "LogonUI";

        /// <summary>
        /// The lock screen runs LogonUI, so the session is locked while that process runs.
        /// </summary>
        public static bool IsSessionLocked()
        {
            return Processes.IsRunningProcess(LogonUIProcessName);
        }

        /// <summary>
        /// The SID string ("S-1-5-21-...") of the account that signed in last.
        /// </summary>
        public static string GetLastLoggedOnUserSid()
        {
            return RegistrySettings.GetLocalMachineString(LogonUISubkey, LastLoggedOnUserSidValueName);
        }
    }
}
