/*
 * Long-press delete mode event logged with fixed id 9012 and no event value or custom dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class LongPressPopupShareEventLog : LongPressDeleteModeEventLog
    {
        private const string LongPressPopupShareEventId = "9012";

        public LongPressPopupShareEventLog() : base(LongPressPopupShareEventId)
        {

        }
    }
}
