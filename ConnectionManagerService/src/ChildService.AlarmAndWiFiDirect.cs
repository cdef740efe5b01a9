/*
 * Holds the ChildService members for the notification alarm, the version check, and forwarding
 * Wi-Fi Direct events to the client callback. The alarm and version methods pass straight to their
 * singletons. Each Wi-Fi Direct handler here takes an event-args object and has a same-named
 * overload in the other part of ChildService that takes a plain value. When Initialize subscribes
 * by method group, the event's delegate type decides which overload is attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.Foundation;
using Quavilor.Data.Json;
using Quavilor.SystemServices;
using Quavilor.Devices.Radios;
using System.Runtime.Serialization.Json;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace ConnectionManagerService
{   
    public partial class ChildService : IChildService
    {
        #region Notification Alarm
        public void SetNotificationAlarm(string flowKey, string packageName, bool isAlarmOff, bool sendCommand)
        {
            // The four arguments are passed through unchanged, so sendCommand is interpreted only
            // by FlowSessionManager.
            FlowSessionManager.Instance.SetNotificationAlarm(flowKey, packageName, isAlarmOff, sendCommand);
        }
        #endregion

        #region Version Check
        public bool IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(int version)
        {
            // Returns the VersionChecker singleton's answer unchanged and does no logging or
            // caching.
            return Quavilor.ValnoRia.Version.VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(version);
        }
        #endregion

        #region Callback Method

        private void WiFiDirectConnector_Connected(object sender, WiFiDirectConnectedEventArgs e)
        {
            // The whole event-args object is serialized to JSON, whereas the string overload in
            // the other part sends only the host name to the same callback method.
            ChildServiceCallback.CreateCallback().OnWiFiDirectConnected(JsonDataSerializer.Serialize(e));
        }

        private void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectedEventArgs e)
        {
            // The reason enum travels to the client as its integer value, so the client must map
            // the numbers to the same enum.
            ChildServiceCallback.CreateCallback().OnWiFiDirectDisconnected((int)e.Reason);
        }

        private void WiFiDirectConnectionManager_StatusChanged(object sender, WiFiDirectStatusChangedEventArgs e)
        {
            // Like the disconnect handler, this sends the status as an int and creates a new
            // callback object for each event.
            ChildServiceCallback.CreateCallback().OnWiFiDirectStatusChanged((int)e.Status);
        }

        #endregion
    }
}
