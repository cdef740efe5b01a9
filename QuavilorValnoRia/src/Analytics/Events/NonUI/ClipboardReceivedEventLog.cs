/*
 * Non-UI event with fixed id 7120; a connection type may be attached afterwards through
 * AddConnectionType.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class ClipboardReceivedEventLog : NonUIEventLog
    {
        private const string ClipboardReceivedEventId = "7120";

        public ClipboardReceivedEventLog() : base(ClipboardReceivedEventId)
        {

        }
    }
}
