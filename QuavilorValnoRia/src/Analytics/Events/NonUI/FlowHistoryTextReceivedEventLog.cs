/*
 * Non-UI event with fixed id 7060 carrying no event value or custom dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class FlowHistoryTextReceivedEventLog : NonUIEventLog
    {
        private const string FlowHistoryTextReceivedEventId = "7060";

        public FlowHistoryTextReceivedEventLog() : base(FlowHistoryTextReceivedEventId)
        {

        }
    }
}
