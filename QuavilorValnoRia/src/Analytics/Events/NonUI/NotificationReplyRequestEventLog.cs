/*
 * Non-UI event with fixed id 7051 that sets no value or dimension itself.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class NotificationReplyRequestEventLog : NonUIEventLog
    {
        private const string NotificationReplyRequestEventId = "7051";

        public NotificationReplyRequestEventLog() : base(NotificationReplyRequestEventId)
        {

        }
    }
}
