using System;
using System.Collections.Generic;
using SQLite.Net.Attributes;
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Data.SQLite.Extensions.Attributes;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Notification.Configuration;
namespace Quavilor.ValnoRia.Notification.Data
{
    /// <summary>
    /// A stored notification row keyed by UniqueID. Received-content entries also carry transfer
    /// state, and folder transfers hold child FileData rows.
    /// </summary>
    public partial class NotificationData
    {
        public DeviceKind DeviceType { get; set; } = DeviceKind.Phone;   //new key added for OneUi support in windows. by default device will be phone only.

        public string FlowKey { get; set; }
        //Tel App
        public bool NotificationAlarmSupport { get; set; }
        public bool IsAlarmOff { get; set; }
        /// <summary>
        /// Falls back to Phone when no device is authenticated or when its type is Unknown.
        /// </summary>
        public static DeviceKind GetDeviceType()
        {
            DeviceKind deviceType;
            if (AuthenticationLocalSettings.AuthenticatedDevice == null || AuthenticationLocalSettings.AuthenticatedDevice?.DeviceType == DeviceKind.Unknown)
            {
                deviceType = DeviceKind.Phone;
            }
            else
            {
                deviceType = AuthenticationLocalSettings.AuthenticatedDevice.DeviceType;
            }

            return deviceType;
        }

        /// <summary>
        /// MemberwiseClone copies only the top level. The copy shares the Files list and other
        /// references, and keeps the same UniqueID.
        /// </summary>
        public NotificationData SwallowCopy()
        {
            return this.MemberwiseClone() as NotificationData;
        }
    }
}
