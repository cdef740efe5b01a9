/*
 * Long-press delete mode event logged with fixed id 9011 and no event value or custom dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class LongPressPopupCopyTextEventLog : LongPressDeleteModeEventLog
    {
        private const string LongPressPopupCopyTextEventId = "9011";

        public LongPressPopupCopyTextEventLog() : base(LongPressPopupCopyTextEventId)
        {

        }
    }
}
