/*
 * File transfer event with id 7070; result must be 0 or 1 and fileCount at least 1.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class FlowHistoryFileReceivedEventLog : FlowHistoryFileEventLog
    {
        private const string FlowHistoryFileReceivedEventId = "7070";

        public FlowHistoryFileReceivedEventLog(int result, int fileCount) : base(FlowHistoryFileReceivedEventId, result, fileCount)
        {

        }
    }
}
