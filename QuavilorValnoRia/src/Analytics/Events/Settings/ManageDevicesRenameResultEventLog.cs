/*
 * Manage devices event with id 9053 that records the rename outcome, Cancel (0) or Rename (1), as
 * a custom dimension; other values throw.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ManageDevicesRenameResultEventLog : SettingsManageDevicesEventLog
    {
        public const string ManageDevicesRenameResultKey = "Manage Devices Rename Result";
        public const int Cancel = 0;
        public const int Rename = 1;

        private const string ManageDevicesRenameResultEventId = "9053";
        private const string ExceptionMessage = "The result value must be 0 or 1.";

        public ManageDevicesRenameResultEventLog(int result) : base(ManageDevicesRenameResultEventId)
        {
            if (OutOfRange(result))
            {
                throw new ArgumentOutOfRangeException(result.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(ManageDevicesRenameResultKey, result.ToString()));
        }

        /// <summary>
        /// Rejects anything but 0 and 1, such as -1, so no dimension is set for an invalid result.
        /// </summary>
        private bool OutOfRange(int status)
        {
            return status != Cancel && status != Rename;
        }
    }
}
