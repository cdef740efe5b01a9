using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Windows.Storage;

namespace Quavilor.Tests.Support
{
    /// <summary>
    /// The program's log from now on (LogManager's channel, started as App starts it, written by the logging channel
    /// stand-in to its file in the app's data folder): where a job ends in a Windows DLL, the log shows the call that
    /// the code reached. Dispose stops the log again if it was not running before.
    /// </summary>
    internal sealed class LogTail : IDisposable
    {
        private const string Channel = "ValnoRiaConnectionManagerService_Channel";
        private readonly bool _started;
        private readonly string _path;
        private readonly long _start;

        public LogTail()
        {
            _started = LogManager.Instance.ChannelName == null;
            LogManager.Instance.Start(LogManager.Instance.ChannelName ?? Channel);
            _path = Path.Combine(ApplicationData.Current.LocalFolder.Path, LogManager.Instance.ChannelName + ".log");
            _start = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        }

        public string Text
        {
            get
            {
                if (!File.Exists(_path)) return string.Empty;
                using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(_start, SeekOrigin.Begin);
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        /// <summary>Waits until the log holds the text (a void job runs on its own after the call answers).</summary>
        public async Task<bool> WaitFor(string text, int timeoutMilliseconds = 15000)
        {
            return await WaitForLine(timeoutMilliseconds, text) != null;
        }

        /// <summary>Waits for a line that holds all the parts; null when none comes in time.</summary>
        public async Task<string> WaitForLine(int timeoutMilliseconds, params string[] parts)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var line = Text.Split('\n').FirstOrDefault(l => parts.All(l.Contains));
                if (line != null) return line;
                if (DateTime.Now > deadline) return null;
                await Task.Delay(20);
            }
        }

        public void Dispose()
        {
            if (_started) LogManager.Instance.Stop();
        }
    }
}
