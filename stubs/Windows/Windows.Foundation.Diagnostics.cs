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

        public LoggingChannel(string name, LoggingChannelOptions options)
        {
            _name = name;
            try
            {
                _path = Path.Combine(Windows.Storage.ApplicationData.RootPath, FileName(name));
            }
            catch
            {
                _path = null;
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
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + eventString + Environment.NewLine;
            lock (FileLock)
            {
                try
                {
                    if (_path == null) throw new IOException("no log path");
                    File.AppendAllText(_path, line);
                }
                catch
                {
                    try
                    {
                        _path = Path.Combine(Path.GetTempPath(), FileName(_name));
                        File.AppendAllText(_path, line);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
