/*
 * Wraps a Windows LoggingChannel: Start creates the channel under the given name, Write logs a
 * message only while a channel exists, and Stop disposes it and clears the field so later Write
 * calls do nothing.
 */
using Windows.ApplicationModel;
using Windows.Foundation.Diagnostics;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

namespace Quavilor.Foundation.Diagnostics
{
    public class EventLogger
    {
        private LoggingChannel _channel;

        public void Start(string channelName)
        {
            _channel = new LoggingChannel(channelName, null);
        }

        public void Write(string log)
        {
            if (_channel != null)
            {
                _channel.LogMessage(log);
            }
        }

        public void Stop()
        {
            if (_channel != null)
            {
                _channel.Dispose();
                _channel = null;
            }
        }
    }
}
