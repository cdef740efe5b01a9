/*
 * Static gateway that sends event logs to the analytics SDK. Initialize stores the SDK's returned
 * status. Log hands each event to a shared task queue, whose queued work checks that status,
 * writes a local diagnostic line describing the event and then sends it. Every send response
 * overwrites the stored status, so a failed initialize or send causes later events to be skipped
 * until a later Initialize call succeeds.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Analytics.Events;
using Quavilor.Threading;
using QuavilorAnalyticsCommon.Domain.Base;
using QuavilorAnalyticsCommon.Domain.Entities;
using QuavilorAnalyticsSDK;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Analytics
{
    public class ValnoRiaAnalytics
    {
        private const string ValnoRiaTrackingId = "YOUR_TRACKING_ID";
        private const string ValnoRiaProductId = "YOUR_PRODUCT_ID";
        private static TaskQueue logQueue = new TaskQueue(1);
        /// <summary>
        /// Starts at SA_SUCCESS, so events are sent even if Initialize was never called; only a
        /// non-success response stops them.
        /// </summary>
        private static SAStatusCodes quavilorAnalyticsStatus = SAStatusCodes.SA_SUCCESS;

        public static void Initialize()
        {
            BaseCommunicationResponse response = QuavilorAnalytics.Initialize(new QuavilorAnalyticsConfig(ValnoRiaTrackingId, ValnoRiaProductId, ""));
            quavilorAnalyticsStatus = response.Status;

            LogManager.Instance.Write($"status : {response.Status}, Message : {response.Message}");
        }

        /// <summary>
        /// Returns to its caller at the first await, so callers cannot await completion; the null
        /// check runs later, inside the queued work.
        /// </summary>
        public static async void Log(ValnoRiaEventLog valnoRiaEventLog)
        {
            LogManager.Instance.Write("(+)");
            await QueueLog(valnoRiaEventLog);
        }

        private static async Task QueueLog(ValnoRiaEventLog valnoRiaEventLog)
        {
            await logQueue.Enqueue(() => LogAsync(valnoRiaEventLog));
        }

        private static async Task LogAsync(ValnoRiaEventLog valnoRiaEventLog)
        {
            if (valnoRiaEventLog == null)
            {
                throw new ArgumentNullException(nameof(valnoRiaEventLog));
            }

            if (!IsQuavilorAnalyticsAvailable())
            {
                return;
            }

            await SendLogAsync(valnoRiaEventLog);
        }

        private static bool IsQuavilorAnalyticsAvailable()
        {
            LogManager.Instance.Write($"Status : {quavilorAnalyticsStatus}");
            if (quavilorAnalyticsStatus != SAStatusCodes.SA_SUCCESS)
            {
                return false;
            }

            return true;
        }

        private static async Task SendLogAsync(EventLog eventLog)
        {
            WritePCLogAboutEventLog(eventLog);
            BaseCommunicationResponse response = await QuavilorAnalyticsSDK.QuavilorAnalytics.Instance.LogAsync(eventLog);
            // The assignment inside the interpolation updates the shared status from this response
            // before the line is written.
            LogManager.Instance.Write($"Status : {quavilorAnalyticsStatus = response.Status}, Message : {response.Message}");
        }

        private static void WritePCLogAboutEventLog(EventLog eventLog)
        {
            LogManager.Instance.Write(GetScreenNameMessage(eventLog.ScreenName) + GetEventNameMessage(eventLog.EventName) +
                                      GetCustomDimensionMessage(eventLog.CustomDimension) + GetEventValueMessage(eventLog.EventValue));
        }

        private static string GetScreenNameMessage(string screenName) => $"(+) Screen ID : {screenName}";
        private static string GetEventNameMessage(string eventName) => $", Event ID : {eventName}";
        /// <summary>
        /// For example, entries (Connection Type, 1) and (Rotation Status, 0) give ",
        /// CustomDimemsion : [Connection Type, 1][Rotation Status, 0]"; no entries yield an empty
        /// string.
        /// </summary>
        private static string GetCustomDimensionMessage(CustomDimension customDimension)
        {
            if (customDimension.Data.Any())
            {
                string result = ", CustomDimemsion : ";
                foreach (var dimension in customDimension.Data)
                {
                    result += $"[{dimension.Key}, {dimension.Value}]";
                }

                return result;
            }

            return string.Empty;
        }
        /// <summary>
        /// A null or empty value adds nothing, so events without SetEventValue log only the screen,
        /// event and dimension parts.
        /// </summary>
        private static string GetEventValueMessage(string eventValue) => string.IsNullOrEmpty(eventValue) ? string.Empty : $", Value : {eventValue}";
    }
}
