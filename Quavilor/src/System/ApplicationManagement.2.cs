/*
 * Registers the process with Windows so it is relaunched with the given command line after a
 * crash, hang, patch install or reboot. The public method passes no exclusion flags and logs the
 * returned HRESULT, where 0 means success.
 */
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.SystemServices
{
    public sealed class ApplicationManagement
    {
        /// <summary>
        /// Bit flags that exclude restart cases and combine with OR. A value of 0 excludes none.
        /// </summary>
        private enum ApplicationRestartFlag
        {
            RestartAllCase = 0,
            RestartNoCrash = 0x1,
            RestartNoHang = 0x2,
            RestartNoPatch = 0x4,
            RestartNoReboot = 0x8
        }


        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int RegisterApplicationRestart(
            [MarshalAs(UnmanagedType.LPWStr)] string pwzCommandline,
            int dwFlags);

        /// <summary>
        /// Overload resolution picks the two-argument extern, so this wrapper does not call itself.
        /// Any load or marshalling exception is logged rather than thrown.
        /// </summary>
        public static void RegisterApplicationRestart(string commandLine)
        {
            try
            {
                int hresult = RegisterApplicationRestart(commandLine, (int)ApplicationRestartFlag.RestartAllCase);
                LogManager.Instance.Write($"HResult = 0x{hresult:X}");
            }
            catch (global::System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

        }
    }
}
