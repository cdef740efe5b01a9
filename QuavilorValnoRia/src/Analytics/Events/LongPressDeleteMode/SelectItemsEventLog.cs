/*
 * Long-press delete mode event with id 9015 whose event value is the selected item count as a
 * decimal string; negative counts throw.
 */
using System;

namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class SelectItemsEventLog : LongPressDeleteModeEventLog
    {
        private const string SelectAllButtonEventId = "9015";

        private const string ExceptionMessage = "An item's count cannot be less than zero.";

        public SelectItemsEventLog(int count) : base(SelectAllButtonEventId)
        {
            // Zero is accepted, so an empty selection logs value "0".
            if(count < 0)
            {
                throw new ArgumentOutOfRangeException(count.ToString(), ExceptionMessage);
            }

            SetEventValue(count.ToString());
        }
    }
}
