/*
 * Registers the running process with Windows for automatic restart with the given command line,
 * and logs the HRESULT the call returns.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.SystemServices
{
    public sealed class ApplicationManagement 
    {
        /// <summary>
        /// Bit-flag values; 0 excludes no restart case, and it is the only value passed.
        /// </summary>
        private enum ApplicationRestartFlag : int
        {
            RestartAllCase = 0,
            RestartNoCrash = 1,
            RestartNoHang = 2,
            RestartNoPatch = 4,
            RestartNoReboot = 8
        }
        [DllImport("Kernel32.dll", EntryPoint = "RegisterApplicationRestart")]
        private static extern int RegisterApplicationRestart([MarshalAs(UnmanagedType.LPWStr)] string pwzCommandline, int dwFlags);

        public static void RegisterApplicationRestart(string commandLine)
        {
            try
            {
                int hr = RegisterApplicationRestart(commandLine, (int)ApplicationRestartFlag.RestartAllCase);
                // The HRESULT is logged in hex, so success shows as "HResult = 0x0".
                LogManager.Instance.Write("HResult = 0x" + hr.ToString("X"));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }
    }
}
