// Stand-in for the Windows Runtime namespace Windows.Foundation.Diagnostics (a logging channel that appends lines to a log file).
using System;
using System.IO;
using System.Text;

namespace Windows.Foundation.Diagnostics
{
    public sealed class LoggingChannelOptions
    {
    }

    /// <summary>
    /// Writes each message as a line to "&lt;channel name&gt;.log" in the local folder (or the temp folder when that
    /// cannot be had). Never throws: the program logs every exception through it.
    /// </summary>
    public sealed class LoggingChannel : IDisposable
    {
        private static readonly object FileLock = new object();

        // Set while this thread writes: an exception met while writing (seen by first-chance handlers that log)
        // does not come back here.
        [ThreadStatic]
        private static bool _busy;

        public LoggingChannel(string name, LoggingChannelOptions options)
        {
            _name = name;
        }

        private readonly string _name;

        private static string FileName(string name)
        {
            var file = string.IsNullOrEmpty(name) ? "log" : name;
            foreach (var c in Path.GetInvalidFileNameChars()) file = file.Replace(c, '_');
            return file + ".log";
        }

        public void LogMessage(string eventString)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + eventString + Environment.NewLine);
            }
            finally
            {
                _busy = false;
            }
        }

        private void Append(string line)
        {
            lock (FileLock)
            {
                // The log goes to the app's local folder as it is now; without it, to the temp folder.
                string path;
                try
                {
                    path = Path.Combine(Windows.Storage.ApplicationData.RootPath, FileName(_name));
                }
                catch
                {
                    path = null;
                }
                if (path != null && TryAppend(path, line)) return;
                TryAppend(Path.Combine(Path.GetTempPath(), FileName(_name)), line);
            }
        }

        private static bool TryAppend(string path, string line)
        {
            try
            {
                // Others may read the log while it is written.
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    var bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
