/*
 * Non-UI event with id 7113 that records the rotation status, Portrait (0) or Landscape (1), as a
 * custom dimension; other values throw.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class SmartViewRotateScreenEventLog : NonUIEventLog
    {
        public const string RotationStatusKey = "Rotation Status";
        public const int Portrait = 0;
        public const int Landscape = 1;

        private const string SmartViewRotateScreenEventId = "7113";
        private const string ExceptionMessage = "The status value must be 0 or 1.";

        public SmartViewRotateScreenEventLog(int status) : base(SmartViewRotateScreenEventId)
        {
            if (RotationOutOfRange(status))
            {
                throw new ArgumentOutOfRangeException(status.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(RotationStatusKey, status.ToString()));
        }

        /// <summary>
        /// True for anything but the two constants, such as 2 or -1, which makes the constructor
        /// throw before setting the dimension.
        /// </summary>
        private bool RotationOutOfRange(int status)
        {
            return status != Portrait && status != Landscape;
        }
    }
}
