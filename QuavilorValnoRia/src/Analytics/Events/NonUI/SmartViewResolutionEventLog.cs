/*
 * Non-UI event with id 7111 that records a resolution type, Low (0), Medium (1) or High (2), as a
 * custom dimension after a range check.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class SmartViewResolutionEventLog : NonUIEventLog
    {
        public const string ResolutionTypeKey = "Resolution Type";
        public const int Low = 0;
        public const int Medium = 1;
        public const int High = 2;

        private const string SmartViewResolutionEventId = "7111";
        private const string ExceptionMessage = "The type value must be 0, 1, or 2.";

        public SmartViewResolutionEventLog(int resolutionType) : base(SmartViewResolutionEventId)
        {
            if (ResolutionOutOfRange(resolutionType))
            {
                throw new ArgumentOutOfRangeException(resolutionType.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(ResolutionTypeKey, resolutionType.ToString()));
        }

        /// <summary>
        /// Uses a range test instead of equality checks, so it relies on Low through High being
        /// consecutive; for example, 3 fails because it is above High.
        /// </summary>
        private bool ResolutionOutOfRange(int type)
        {
            return type < Low || type > High;
        }
    }
}
