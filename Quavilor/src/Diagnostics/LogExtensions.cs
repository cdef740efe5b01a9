/*
 * Adds LOG_INFO and LOG_ERROR to every object. The caller-info attributes fill in the calling
 * member, source file and line at each call site, and both methods pass these with the text to
 * LogManager.Instance.Write.
 */
using Quavilor.Foundation.Diagnostics;
using System.Runtime.CompilerServices;

namespace Quavilor.Diagnostics
{
    /// <summary>
    /// Log lines written from any object through LogManager, with the caller's source.
    /// </summary>
    public static class LogExtensions
    {
        public static void LOG_INFO(this object source, string log = "", [CallerMemberName()]string methodName = "", [CallerFilePath()]string filePath = "", [CallerLineNumber()]int line = 0)
        {
            LogManager.Instance.Write(log, methodName, filePath, line);
        }

        public static void LOG_ERROR(this object source, string log = "", [CallerMemberName()]string methodName = "", [CallerFilePath()]string filePath = "", [CallerLineNumber()]int line = 0)
        {
            // An error entry differs from an info entry only by the Error prefix on the text.
            LogManager.Instance.Write("Error " + log, methodName, filePath, line);
        }
    }
}
