/*
 * File transfer event with id 7080, validated and recorded the same way by its base.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class FlowHistoryFileSentEventLog : FlowHistoryFileEventLog
    {
        private const string FlowHistoryFileSentEventId = "7080";

        public FlowHistoryFileSentEventLog(int result, int fileCount) : base(FlowHistoryFileSentEventId, result, fileCount)
        {

        }
    }
}
