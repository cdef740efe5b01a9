/*
 * Reports whether at least one running process matches the given name under
 * Process.GetProcessesByName.
 */
using System.Diagnostics;

namespace Quavilor.Foundation.Diagnostics
{
    public class Processes
    {
        public static bool IsRunningProcess(string name)
        {
            if (Process.GetProcessesByName(name).Length > 0)
                return true;

            return false;
        }
    }
}
