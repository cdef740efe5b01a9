/*
 * Manage devices event with id 9054 that records the deregister outcome, Cancel (0) or Delete (1),
 * as a custom dimension; other values throw first.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesDeregisterResultEventLog : SettingsManageDevicesEventLog
    {
        public const string ManageDevicesDeregisterResultKey = "Manage Devices Deregister Result";
        public const int Cancel = 0;
        public const int Delete = 1;

        private const string ManageDevicesDeregisterResultEventId = "9054";
        private const string ExceptionMessage = "The result value must be 0 or 1.";

        public ManageDevicesDeregisterResultEventLog(int result) : base(ManageDevicesDeregisterResultEventId)
        {
            if (OutOfRange(result))
            {
                throw new ArgumentOutOfRangeException(result.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(ManageDevicesDeregisterResultKey, result.ToString()));
        }

        /// <summary>
        /// True for every value except the two constants; for example, 2 makes the constructor
        /// throw before SetCustomDimension runs.
        /// </summary>
        private bool OutOfRange(int status)
        {
            return status != Cancel && status != Delete;
        }
    }
}
