/*
 * Polls for USB devices with one fixed vendor and product ID and reports them through the Added
 * and Removed events. StartWatcher resets the tracked list, runs one search, then repeats it on a
 * 3-second periodic timer until StopWatcher cancels it. Each search calls GetUsbDevices, which
 * lists enabled device interfaces, keeps one per device instance ID, and asks
 * GetConnectionInformation to pick a device node whose parent is that instance. FindUsbDevices
 * compares each result with the shared _addedDevices list, which every timer pass reads and
 * changes.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public sealed class UsbWatcher : IConnectionWatcher
    {
        /// <summary>
        /// Used in the device-node query in GetConnectionInformation; the interface selector in
        /// GetUsbDevices spells the same values inline.
        /// </summary>
        private const string Vid = "04E8";
        private const string Pid = "6860";
        /// <summary>
        /// Created by StartWatcher and set to null by StopWatcher.
        /// </summary>
        private ThreadPoolTimer _searchingTimer;
        /// <summary>
        /// Devices reported so far, matched by DeviceId; FindUsbDevices returns early while it is
        /// null.
        /// </summary>
        private List<ConnectionInformation> _addedDevices;

        public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        public event TypedEventHandler<IConnectionWatcher, object> Stopped;
        public event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;
        public static string DeviceHasProblemProperty = "System.Devices.DeviceHasProblem";
        public const string CompatibleIdsProperty = "System.Devices.CompatibleIds";
        public const string ParentProperty = "System.Devices.Parent";

        /// <summary>
        /// create a connection watcher which watch for USB devices only
        /// </summary>
        public static IConnectionWatcher CreateWatcher()
        {
            return new UsbWatcher();
        }

        public void StartWatcher()
        {
            LogManager.Instance.Write("In");

            try
            {
                // A fresh list on each start forgets devices tracked earlier, and no Removed event
                // is raised for them.
                _addedDevices = new List<ConnectionInformation>();

                FindUsbDevices();

                // Cancels any earlier timer first, so calling StartWatcher twice does not leave
                // two timers running.
                StopWatcher();
                // FindUsbDevices is async void, so timer passes are not awaited and a slow search
                // can overlap the next one.
                _searchingTimer = ThreadPoolTimer.CreatePeriodicTimer((c) =>
                {
                    FindUsbDevices();
                }, TimeSpan.FromSeconds(3));
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        public void StopWatcher()
        {
            try
            {
                if (_searchingTimer != null)
                {
                    _searchingTimer.Cancel();
                    _searchingTimer = null;
                }
            }
            catch (Exception exception)
            {

                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        private async void FindUsbDevices()
        {
            var devices = await GetUsbDevices();
            if (_addedDevices == null)
                return;

            foreach (var device in devices)
            {
                // A device already tracked is not added twice, yet Added is still raised for every
                // found device on every pass.
                if (!_addedDevices.Any(x => x.DeviceId == device.DeviceId))
                    _addedDevices.Add(device);

                Added?.Invoke(this, device);
            }

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = _addedDevices.Count - 1; i >= 0; i--)
            {
                if (!devices.Any(x => x.DeviceId == _addedDevices[i].DeviceId))
                {
                    // The update carries only the device ID and the Usb kind.
                    Removed?.Invoke(this, new ConnectionInformationUpdate(_addedDevices[i].DeviceId, ConnectionKind.Usb, null));
                    _addedDevices.RemoveAt(i);
                }
            }
        }

        public static async Task<List<ConnectionInformation>> GetUsbDevices()
        {
            var ret = new List<ConnectionInformation>();

            var deviceBoundDevicesIds = new List<string>();
            // Matches enabled interfaces whose instance ID starts with the USB path for VID 04E8
            // and PID 6860.
            var deviceSelector = "System.Devices.DeviceInstanceId:~<\"USB\\VID_04E8&PID_6860\\\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
            var devices = await DeviceInformation.FindAllAsync(deviceSelector, null, DeviceInformationKind.DeviceInterface);
            foreach (var device in devices)
            {
                //Creating a list with only one sample of a device bound to a devnode interleaved with devices bounds to ports
                var deviceInstanceId = string.Empty;
                // Several interfaces can share one instance ID; a missing property leaves the
                // empty string, so all such interfaces collapse into a single entry.
                if (device.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var instanceId))
                {
                    deviceInstanceId = instanceId as string;
                }
                if (deviceBoundDevicesIds.Any(x => x == deviceInstanceId))
                    continue;
                deviceBoundDevicesIds.Add(deviceInstanceId);
                // Interfaces for which no connection can be built come back as null and are
                // dropped.
                var conn = await GetConnectionInformation(device);
                if (conn != null)
                    ret.Add(conn);
            }

            return ret;
        }

        private static async Task<ConnectionInformation> GetConnectionInformation(DeviceInformation parentDevice)
        {
            LogManager.Instance.Write("In");

            ConnectionInformation retConn = null;
            try
            {
                var id = string.Empty;
                var name = string.Empty;
                // Host, device type and the ports 45921 and 45922 below are fixed for every USB
                // connection.
                var host = "127.0.0.1";
                var type = ConnectionDeviceType.Phone;

                var parentInstanceId = string.Empty;
                if (parentDevice.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var instanceId))
                {
                    parentInstanceId = instanceId as string;
                }
                var props = new[] { CompatibleIdsProperty, DeviceHasProblemProperty, ParentProperty };
                // Finds device nodes (not interfaces) whose instance ID starts with the same VID
                // and PID followed by "&".
                var devices = await DeviceInformation.FindAllAsync($"System.Devices.DeviceInstanceId:~<\"USB\\VID_{Vid}&PID_{Pid}&\"", props, DeviceInformationKind.Device);
                DeviceInformation sawBillDevice = null;
                if (devices.Any())
                {
                    foreach (var device in devices)
                    {
                        // Only nodes whose Parent equals the interface's instance ID are
                        // considered.
                        if (device.Properties.TryGetValue(ParentProperty, out var parent))
                        {
                            string parentUniqueId;
                            parentUniqueId = parent as string;
                            if (parentInstanceId == parentUniqueId)
                            {
                                id = parentUniqueId;
                                bool isMtp;
                                isMtp = UsbConnection.Instance.IsMtpDevice(device);
                                // The first MTP node supplies the name and becomes the chosen
                                // device; a second MTP node ends the search.
                                if (isMtp)
                                {
                                    name = device.Name;
                                    if (sawBillDevice != null)
                                        break;
                                    sawBillDevice = device;
                                    continue;
                                }
                                // A node with a nonzero connectivity stack version becomes the
                                // chosen device, replacing an MTP pick. If the order is versioned
                                // node then MTP node, the versioned node is kept, and the MTP node
                                // adds its name and breaks, because a device is already chosen.
                                var version = UsbConnection.Instance.GetConnectivityStackVersion(device);
                                if (version != 0)
                                {
                                    sawBillDevice = device;
                                    if (!String.IsNullOrEmpty(name))
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no matching nodes at all, the interface itself is used as the device.
                    id = parentDevice.Id;
                    name = parentDevice.Name;
                    sawBillDevice = parentDevice;
                }

                // A matching parent with no MTP or versioned child leaves the device null, so no
                // connection is built.
                if (!String.IsNullOrEmpty(id) && sawBillDevice != null)
                {
                    retConn = new ConnectionInformation(id, name, host, type, ConnectionKind.Usb, 45921, 45922, sawBillDevice);
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and null is returned, which makes GetUsbDevices skip this
                // interface.
                LogManager.Instance.WriteException(exception);
            }
            return retConn;
        }
    }
}
