/*
 * Non-UI event with fixed id 7121 and no value set at construction.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class ClipboardSentEventLog : NonUIEventLog
    {
        private const string ClipboardSentEventId = "7121";

        public ClipboardSentEventLog() : base(ClipboardSentEventId)
        {

        }
    }
}
