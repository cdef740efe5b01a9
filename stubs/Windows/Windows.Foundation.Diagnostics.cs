// Stand-in for the Windows Runtime namespace Windows.Foundation.Diagnostics (a logging channel that appends lines to a log file).
using System;
using System.IO;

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
        private string _path;

        // Set while this thread writes: an exception met while writing (seen by first-chance handlers that log)
        // does not come back here.
        [ThreadStatic]
        private static bool _busy;

        public LoggingChannel(string name, LoggingChannelOptions options)
        {
            _name = name;
            if (_busy) return;
            _busy = true;
            try
            {
                _path = Path.Combine(Windows.Storage.ApplicationData.RootPath, FileName(name));
            }
            catch
            {
                _path = null;
            }
            finally
            {
                _busy = false;
            }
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
                if (_path != null && TryAppend(_path, line)) return;
                // Without the local folder the log goes to the temp folder.
                _path = Path.Combine(Path.GetTempPath(), FileName(_name));
                TryAppend(_path, line);
            }
        }

        private static bool TryAppend(string path, string line)
        {
            try
            {
                File.AppendAllText(path, line);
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
