using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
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

        /// <summary>
        /// The log as it is now, read through libc: a FileStream open on it (whatever its share mode) makes Mono
        /// refuse the program's own appends meanwhile with a sharing violation, after which the logging channel
        /// writes to another file.
        /// </summary>
        private static string Text()
        {
            var path = Path.Combine(ApplicationData.Current.LocalFolder.Path, ChannelName + ".log");
            int fd = open(path, 0);
            if (fd < 0) return string.Empty;
            try
            {
                using (var bytes = new MemoryStream())
                {
                    var buffer = new byte[65536];
                    long count;
                    while ((count = (long)read(fd, buffer, (IntPtr)buffer.Length)) > 0)
                    {
                        bytes.Write(buffer, 0, (int)count);
                    }
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
            }
            finally
            {
                close(fd);
            }
        }

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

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
