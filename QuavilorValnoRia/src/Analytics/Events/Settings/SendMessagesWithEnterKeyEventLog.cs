/*
 * Settings event with id 9033 that records the Enter-key send setting, Off (0) or On (1), as a
 * custom dimension; other values throw.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class SendMessagesWithEnterKeyEventLog : SettingsEventLog
    {
        public const string SendMessagesWithEnterKeyStatusKey = "Send Messages With Enter Key Status";
        public const int Off = 0;
        public const int On = 1;

        private const string SendMessagesWithEnterKeyEventId = "9033";
        private const string ExceptionMessage = "The status value must be 0 or 1.";

        public SendMessagesWithEnterKeyEventLog(int status) : base(SendMessagesWithEnterKeyEventId)
        {
            if (OutOfRange(status))
            {
                throw new ArgumentOutOfRangeException(status.ToString(), ExceptionMessage);
            }

            this.SetCustomDimension(new CustomDimension().AddEntry(SendMessagesWithEnterKeyStatusKey, status.ToString()));
        }

        /// <summary>
        /// True for any value but 0 and 1, such as 2, so the constructor throws before the
        /// dimension is set.
        /// </summary>
        private bool OutOfRange(int status)
        {
            return status != Off && status != On;
        }
    }
}
