/*
 * Notifications delete mode event with id 9022 whose event value is the selected item count as a
 * string; negative counts throw.
 */
using System;

namespace Quavilor.ValnoRia.Analytics.Events.Notifications
{
    public class NotificationsSelectItemsEventLog : NotificationsDeleteModeEventLog
    {
        private const string NotificationsSelectItemsEventId = "9022";
        private const string ExceptionMessage = "An item's count cannot be less than zero.";

        public NotificationsSelectItemsEventLog(int count) : base(NotificationsSelectItemsEventId)
        {
            // Zero passes the check and is logged as "0".
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(count.ToString(), ExceptionMessage);
            }

            SetEventValue(count.ToString());
        }
    }
}
