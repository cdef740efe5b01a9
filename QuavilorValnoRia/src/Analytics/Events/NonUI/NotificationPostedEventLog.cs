/*
 * Non-UI event with id 7050 that records a notification category, Chat (0) or Others (1), as a
 * custom dimension; any other value throws before the dimension is set.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class NotificationPostedEventLog : NonUIEventLog
    {
        public const string NotificationCategoryKey = "Notification Category";
        public const int Chat = 0;
        public const int Others = 1;

        private const string NotificationPostedEventId = "7050";
        private const string ExceptionMessage = "The category value must be 0 or 1.";

        public NotificationPostedEventLog(int category) : base(NotificationPostedEventId)
        {
            if (NotificationCategoryOutOfRange(category))
            {
                throw new ArgumentOutOfRangeException(category.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(NotificationCategoryKey, category.ToString()));
        }

        /// <summary>
        /// Accepts exactly the two category constants; for example, -1 and 2 both fail.
        /// </summary>
        private bool NotificationCategoryOutOfRange(int category)
        {
            return category != Chat && category != Others;
        }
    }
}
