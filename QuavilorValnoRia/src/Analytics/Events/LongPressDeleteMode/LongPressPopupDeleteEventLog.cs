/*
 * Long-press delete mode event logged with fixed id 9010 and no event value or custom dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class LongPressPopupDeleteEventLog : LongPressDeleteModeEventLog
    {
        private const string LongPressPopupDeleteEventId = "9010";

        public LongPressPopupDeleteEventLog() : base(LongPressPopupDeleteEventId)
        {

        }
    }
}
