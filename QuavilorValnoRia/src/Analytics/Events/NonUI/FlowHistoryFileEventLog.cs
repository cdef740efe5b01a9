/*
 * Shared base for file transfer events under the non-UI screen. The constructor validates a result
 * flag and a file count, then records the result as a custom dimension and the count as the event
 * value. Subclasses only supply the event id.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public abstract class FlowHistoryFileEventLog : NonUIEventLog
    {
        public const string FileTransferResultKey = "File Transfer Result";
        public const int Success = 0;
        public const int Fail = 1;

        private const string ResultExceptionMessage = "The result value must be 0 or 1.";
        private const string FileCountExceptionMessage = "File count must be greater than zero.";

        public FlowHistoryFileEventLog(string eventId, int result, int fileCount) : base(eventId)
        {
            // Only Success (0) or Fail (1) pass; for example, 2 throws before anything is
            // recorded.
            if(IsResultOutOfRange(result))
            {
                throw new ArgumentOutOfRangeException(result.ToString(), ResultExceptionMessage);
            }

            if(IsFileCountOutOfRange(fileCount))
            {
                throw new ArgumentOutOfRangeException(fileCount.ToString(), FileCountExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(FileTransferResultKey, result.ToString()));
            SetEventValue(fileCount.ToString());
        }

        private bool IsResultOutOfRange(int result)
        {
            return result != Success && result != Fail;
        }

        /// <summary>
        /// Rejects zero as well as negative counts, unlike the item-count events, which allow zero.
        /// </summary>
        private bool IsFileCountOutOfRange(int fileCount)
        {
            return fileCount <= 0;
        }
    }
}
