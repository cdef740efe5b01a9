/*
 * A process-wide logging front end that prefixes messages with the caller's file, method and line
 * and forwards them to one EventLogger channel. Start records the channel name and creates the
 * logger. Stop disposes the logger, but WriteMessage creates it again on the next write whenever a
 * channel name has been recorded. Every touch of the logger goes through _logLock. Start, Stop,
 * Write, WriteMessage and WriteBytes catch and discard exceptions, so logging failures are not
 * reported to callers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Foundation.Diagnostics;
using Windows.Storage;

namespace Quavilor.Foundation.Diagnostics
{
    public sealed class LogManager
    {
        /// <summary>
        /// Created lazily on first access to Instance; the constructor is private, so Instance is
        /// the only way to get one.
        /// </summary>
        private static LogManager _instance;
        private EventLogger _logger;

        public static LogManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogManager();
                }
                return _instance;
            }
        }

        public string ChannelName { get; private set; }

        /// <summary>
        /// Guards _logger and its lazy creation in WriteMessage, so Start, Stop and writes do not
        /// create or dispose the logger at the same time.
        /// </summary>
        private object _logLock = new object();

        private LogManager()
        {
        }

        public void Start(string channelName)
        {
            try
            {
                lock (_logLock)
                {
                    // The name is stored even when a logger already exists, so a second Start with
                    // another name does not rename the open channel; the stored name only matters
                    // when WriteMessage recreates the logger after Stop.
                    this.ChannelName = channelName;

                    if (_logger == null)
                    {
                        _logger = new EventLogger();
                        _logger.Start(channelName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Stop()
        {
            try
            {
                lock (_logLock)
                {
                    if (_logger != null)
                    {
                        _logger.Stop();
                        _logger = null;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Write(string log, [CallerMemberName()]string methodName = "", [CallerFilePath()]string filePath = "", [CallerLineNumber()]int line = 0)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                log = string.Format("[{0}][{1}]({2}) ", fileName, methodName, line) + log;
                this.WriteMessage(log);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks entry into the calling method: "[Class][Method](0) In".
        /// </summary>
        public void Write()
        {
            // Frame 1 is the method that called Write(), which supplies its name and declaring
            // type.
            var method = new StackFrame(1).GetMethod();
            // The declaring type name is passed in the filePath slot, so
            // Path.GetFileNameWithoutExtension returns it unchanged as the bracketed name, and the
            // line is fixed at 0.
            this.Write("In", method?.Name ?? string.Empty, method?.DeclaringType?.Name ?? string.Empty, 0);
        }

        public void WriteException(Exception exception, [CallerMemberName()]string methodName = "", [CallerFilePath()]string filePath = "", [CallerLineNumber()]int line = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // The exception is appended through its ToString, which includes its type, message and
            // stack trace.
            string log = string.Format("[{0}][{1}]({2}) Exception ", fileName, methodName, line) + exception;
            this.WriteMessage(log);
        }

        public void WriteMessage(string log)
        {
            lock (this._logLock)
            {
                try
                {
                    // Recreates the logger after Stop, or after a failed Start, as long as a
                    // channel name was recorded; before any Start the name is null, so messages
                    // are dropped.
                    if (_logger == null && !string.IsNullOrEmpty(ChannelName))
                    {
                        _logger = new EventLogger();
                        _logger.Start(ChannelName);
                    }
                    if (_logger != null)
                    {
                        _logger.Write(log);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void WriteBytes(byte[] bytes, int startIndex, int length)
        {
            try
            {
                string msg = string.Empty;
                // Clamps length to the bytes left after startIndex; e.g. 10 bytes, startIndex 8
                // and length 5 give tempLength 2, so only two bytes are printed.
                int tempLength = bytes.Length - startIndex;

                if (tempLength < length)
                    length = tempLength;

                for (int i = startIndex; i < startIndex + length; i++)
                {
                    // Each byte is written in uppercase hex without zero padding, so 0x0A appears
                    // as "0xA, ".
                    msg += "0x" + bytes[i].ToString("X") + ", ";
                }

                // Goes through Write, so the dump gets a caller prefix; the caller attributes are
                // filled in at this call, so the prefix names LogManager and WriteBytes rather
                // than the code that called WriteBytes.
                this.Write(msg);
            }
            catch (Exception)
            {
            }
        }

    }
}
