// Stand-in for the analytics SDK's client (QuavilorAnalyticsSDK): records each event in a local log file and the Trace output, and sends nothing anywhere.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuavilorAnalyticsCommon.Domain.Base;
using QuavilorAnalyticsCommon.Domain.Entities;

namespace QuavilorAnalyticsSDK
{
    public class QuavilorAnalytics
    {
        private static readonly object _lock = new object();
        private static QuavilorAnalytics _instance;

        /// <summary>
        /// The file that the events are appended to, one line each; beside the app's data (QUAVILOR_APPDATA) when set.
        /// </summary>
        private static string LogFilePath { get; } = Path.Combine(
            Environment.GetEnvironmentVariable("QUAVILOR_APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavilorAnalytics", "events.log");

        private QuavilorAnalyticsConfig _config;

        public static QuavilorAnalytics Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new QuavilorAnalytics();
                    }
                    return _instance;
                }
            }
        }

        public static BaseCommunicationResponse Initialize(QuavilorAnalyticsConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            Instance._config = config;
            Record($"Initialize : TrackingId = {config.TrackingId}, ProductId = {config.ProductId}, Version = {config.Version}");
            return new BaseCommunicationResponse(SAStatusCodes.SA_SUCCESS, "Initialized");
        }

        public Task<BaseCommunicationResponse> LogAsync(EventLog eventLog)
        {
            if (eventLog == null)
            {
                throw new ArgumentNullException(nameof(eventLog));
            }

            Record($"Event : TrackingId = {_config?.TrackingId}, Screen = {eventLog.ScreenName}, Event = {eventLog.EventName}, " +
                   $"Value = {eventLog.EventValue}, CustomDimension = {string.Concat(eventLog.CustomDimension.Data.Select(x => $"[{x.Key}, {x.Value}]"))}");
            return Task.FromResult(new BaseCommunicationResponse(SAStatusCodes.SA_SUCCESS, "Recorded"));
        }

        private static void Record(string line)
        {
            string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
            System.Diagnostics.Trace.WriteLine(text, "QuavilorAnalytics");
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
