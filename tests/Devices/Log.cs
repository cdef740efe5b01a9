using System;
using System.IO;
using System.Linq;
using System.Threading;
using Quavilor.Foundation.Diagnostics;
using Windows.Storage;

namespace Quavilor.Tests.Devices
{
    /// <summary>
    /// The program's log (LogManager's channel, written by the logging channel stand-in to its file in the app's
    /// data folder): where a path ends in a Windows call, the program logs the failure there.
    /// </summary>
    internal static class Log
    {
        public const string ChannelName = "ValnoRiaConnectionManagerService_Channel";

        /// <summary>Starts the program's log as App.OnStartup does; gives the length of the log so far.</summary>
        public static long Start()
        {
            LogManager.Instance.Start(ChannelName);
            return Mark();
        }

        /// <summary>The length of the log so far: lines after it are written later.</summary>
        public static long Mark()
        {
            return Text().Length;
        }

        /// <summary>The log as it is now.</summary>
        private static string Text()
        {
            var path = Path.Combine(ApplicationData.Current.LocalFolder.Path, ChannelName + ".log");
            if (!File.Exists(path)) return string.Empty;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>Waits for a line written after the given length that holds all the parts; null when none comes in time.</summary>
        public static string WaitForLine(long from, int timeoutMilliseconds, params string[] parts)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var text = Text();
                var line = text.Substring((int)Math.Min(from, text.Length)).Split('\n').FirstOrDefault(l => parts.All(l.Contains));
                if (line != null) return line;
                if (DateTime.Now > deadline) return null;
                Thread.Sleep(20);
            }
        }
    }
}
