/*
 * Non-UI event with id 7112 whose event value is the usage time in minutes as a string; negative
 * times throw.
 */
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class SmartViewCloseEventLog : NonUIEventLog
    {
        private const string SmartViewCloseEventId = "7112";

        private const string ExceptionMessage = "Usage time cannot be negative.";

        public SmartViewCloseEventLog(int usageTimeInMinutes) : base(SmartViewCloseEventId)
        {
            if (UsageTimeOutOfRange(usageTimeInMinutes))
            {
                throw new ArgumentOutOfRangeException(usageTimeInMinutes.ToString(), ExceptionMessage);
            }

            SetEventValue(usageTimeInMinutes.ToString());
        }

        /// <summary>
        /// Zero is allowed and logs value "0"; only negatives are rejected.
        /// </summary>
        private bool UsageTimeOutOfRange(int usageTimeInMinutes)
        {
            return usageTimeInMinutes < 0;
        }
    }
}
