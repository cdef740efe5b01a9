/*
 * Polls for USB devices every three seconds and turns each snapshot into Added and Removed events
 * by comparing it with the device ids tracked since StartWatcher. A snapshot comes from the static
 * GetUsbDevices, which refills one shared list under ScanLock. For each enabled interface the
 * filter matches, it queries the device-level nodes again. It then pairs a child's MTP name with a
 * child whose connectivity stack version is above zero. If no device-level nodes exist at all, the
 * interface record is used directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;
using System.Runtime.InteropServices;
using System.Threading;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public sealed class UsbWatcher :  IConnectionWatcher
    {
        /// <summary>
        /// Read by UsbConnection.IsDriverAvailable and requested in the device-node query.
        /// </summary>
        public static string DeviceHasProblemProperty = "System.Devices.DeviceHasProblem";

        /// <summary>
        /// Matches enabled interfaces whose instance id begins with the quoted prefix, which ends
        /// in a backslash.
        /// </summary>
        private static readonly string ConnectedUsbInterfaceAqsFilter = "System.Devices.DeviceInstanceId:~<\"USB\\VID_04E8&PID_6860\\\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

        /// <summary>
        /// This prefix ends in "&amp;" where the interface filter ends in a backslash, so it
        /// matches device-level nodes whose instance id carries more text after the product id.
        /// </summary>
        private static readonly string UsbDeviceAqsFilter = "System.Devices.DeviceInstanceId:~<\"USB\\VID_04E8&PID_6860&\"";

        private ThreadPoolTimer _searchingTimer;
        public const string CompatibleIdsProperty = "System.Devices.CompatibleIds";
        public const string ParentProperty = "System.Devices.Parent";
        private const string Vid = "04E8";
        private const string Pid = "6860";
        private const string DeviceInstanceIdKey = "System.Devices.DeviceInstanceId";
        private const string ParentInstanceIdKey = "System.Devices.Parent";
        /// <summary>
        /// Stays null until StartWatcher runs, and FindUsbDevices raises no events while it is
        /// null.
        /// </summary>
        private List<ConnectionInformation> _addedDevices;
        private readonly object _addedDevicesLock = new object();

        public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        public event TypedEventHandler<IConnectionWatcher, object> Stopped;
        public event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;
        /// <summary>
        /// Shared by every watcher instance. GetUsbDevices clears and refills this same list one
        /// scan at a time and hands out a copy of it.
        /// </summary>
        private static List<ConnectionInformation> connectedDevices = new List<ConnectionInformation>();
        /// <summary>
        /// Allows one scan at a time across all instances, because every scan clears and fills the
        /// same static list.
        /// </summary>
        private static readonly SemaphoreSlim ScanLock = new SemaphoreSlim(1, 1);

        public static IConnectionWatcher CreateWatcher()
        {
            return new UsbWatcher();
        }

        public void StartWatcher()
        {

            LogManager.Instance.Write("In");
            try
            {
                // A fresh list makes every device in the next snapshot count as new, and devices
                // tracked before are never reported as removed.
                _addedDevices = new List<ConnectionInformation>();
                FindUsbDevices();

                // Cancels any timer from an earlier start before making a new one. Because
                // FindUsbDevices is async void, the call before this returns at its first await,
                // so the timer can start before the first scan ends.
                StopWatcher();
                // If a scan takes longer than the three-second period, later ticks wait on
                // ScanLock.
                _searchingTimer = ThreadPoolTimer.CreatePeriodicTimer(delegate (ThreadPoolTimer source)
                {
                    FindUsbDevices();
                }, TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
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
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        private async void FindUsbDevices()
        {
            
            List<ConnectionInformation> items = await GetUsbDevices();

            // The lock covers the whole comparison, so event handlers run while it is held.
            lock (_addedDevicesLock)
            if (_addedDevices != null)
            {
                foreach (ConnectionInformation device in items)
                {
                    if (!_addedDevices.Any(x => x.DeviceId == device.DeviceId))
                    {
                        _addedDevices.Add(device);
                    }

                    // Raised for every device in each snapshot, whether or not it was already
                    // tracked.
                    Added?.Invoke(this, device);
                }

                // Walks backwards so RemoveAt cannot shift entries that are still to be checked.
                // With tracked ids [a, b, c] and a snapshot holding only b, c is removed first,
                // then a.
                for (int i = _addedDevices.Count - 1; i >= 0; i--)
                {
                    if (!items.Any(x => x.DeviceId == _addedDevices[i].DeviceId))
                    {
                        // Sends only the id and the Usb kind, with no interface object.
                        Removed?.Invoke(this, new ConnectionInformationUpdate(_addedDevices[i].DeviceId, ConnectionKind.Usb, null));
                        _addedDevices.RemoveAt(i);
                    }
                }
            }
        }

        public static async Task<List<ConnectionInformation>> GetUsbDevices()
        {
            await ScanLock.WaitAsync();
            try
            {
                // Cleared under the lock so the new scan does not mix with entries from the last
                // one.
                connectedDevices.Clear();
                DeviceInformationCollection collection = await GetConnectedUsbInterfaceCollectionAsync();
                foreach (DeviceInformation device in collection)
                {
                    await AddConnectedDeviceAsync(device);
                }
            }
            catch (Exception e)
            {
                // A failure partway through is logged, and whatever was added before it is still
                // returned.
                LogManager.Instance.WriteException(e);
            }
            // Copied before the release, so the next scan's Clear cannot change the list the
            // caller holds.
            List<ConnectionInformation> result = connectedDevices.ToList();
            ScanLock.Release();
            return result;
        }

        private static async Task<DeviceInformationCollection> GetConnectedUsbInterfaceCollectionAsync()
        {
            return await DeviceInformation.FindAllAsync(UsbWatcher.ConnectedUsbInterfaceAqsFilter, null, DeviceInformationKind.DeviceInterface);
        }

        private static async Task<DeviceInformationCollection> GetUsbDeviceCollectionAsync()
        {
                string[] propertyRequests = new string[] { CompatibleIdsProperty, DeviceHasProblemProperty, ParentProperty };
                // Requests the three properties read by IsMtpDevice, GetConnectivityStackVersion
                // and the parent matching.
                return await DeviceInformation.FindAllAsync(UsbDeviceAqsFilter, propertyRequests, DeviceInformationKind.Device);
        }

        private static async Task AddConnectedDeviceAsync(DeviceInformation device)
        {
            string deviceInstanceId = GetDeviceInstanceId(device);
            // Checks both id forms, because the child-node path stores the instance id and the
            // fallback path stores the interface Id.
            if (!connectedDevices.Any(x => x.DeviceId == deviceInstanceId || x.DeviceId == device.Id))
            {
                ConnectionInformation connectionInfo = await GetConnectionInformation(device);
                if (connectionInfo != null)
                {
                    connectedDevices.Add(connectionInfo);
                }

            }
        }

        /// <summary>
        /// Returns an empty string when the property is absent and null when its value is not a
        /// string.
        /// </summary>
        private static string GetDeviceInstanceId(DeviceInformation device)
        {
            object instanceId;
            if (device.Properties.TryGetValue(DeviceInstanceIdKey, out instanceId))
            {
                return instanceId as string;
            }
            return string.Empty;
        }

        private static string GetParentInstanceId(DeviceInformation device)
        {
            object instanceId;
            if (device.Properties.TryGetValue(ParentInstanceIdKey, out instanceId))
            {
                return instanceId as string;
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the device-node query once for each interface in a scan. When it returns nodes, the
        /// child-node result is used, even if that result is null and the interface is skipped.
        /// When it returns no nodes, the interface itself becomes the record. An exception gives
        /// null.
        /// </summary>
        private static async Task<ConnectionInformation> GetConnectionInformation(DeviceInformation parentDevice)
        {
            LogManager.Instance.Write("In");
            try
            {
                DeviceInformationCollection devices = await GetUsbDeviceCollectionAsync();
                if (devices.Any())
                {
                    return GetConnectionInformationFromChildDevices(parentDevice, devices);
                }
                else
                {
                    return GetConnectionInformationFromParentDevice(parentDevice);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
            return null;
        }

        private static ConnectionInformation GetConnectionInformationFromChildDevices(DeviceInformation parentDevice,
                                                                                      DeviceInformationCollection devices)
        {
            string deviceName = string.Empty;
            DeviceInformation parentInterface = null;
            string parentDeviceInstanceId = GetDeviceInstanceId(parentDevice);

            // Only nodes whose parent id equals the interface's instance id are considered. An MTP
            // node supplies the name, and a non-MTP node with a stack version above zero supplies
            // the interface. Later matches overwrite earlier ones until both are set.
            foreach (var device in devices)
            {
                string parentInstanceId = GetParentInstanceId(device);
                if (parentDeviceInstanceId == parentInstanceId)
                {
                    if (UsbConnection.Instance.IsMtpDevice(device))
                    {
                        deviceName = device.Name;
                    }
                    else
                    {
                        if (UsbConnection.Instance.GetConnectivityStackVersion(device) > 0)
                        {
                            parentInterface = device;
                        }
                    }

                    // For example, if child A is MTP and named N, and child B has stack version 2,
                    // the method returns after B with the parent's instance id, name N and
                    // interface B. If either child is missing, the loop ends and null is returned.
                    if (!string.IsNullOrEmpty(deviceName) && parentInterface != null)
                    {
                        return new ConnectionInformation(parentDeviceInstanceId, deviceName, "127.0.0.1",
                                                         ConnectionKind.Usb, 45921, 45922, parentInterface);
                    }
                }
            }

            return null;
        }

        private static ConnectionInformation GetConnectionInformationFromParentDevice(DeviceInformation parentDevice)
        {
            // Uses the interface record's own Id and Name, and the record itself serves as the
            // connection interface.
            return new ConnectionInformation(parentDevice.Id, parentDevice.Name, "127.0.0.1", ConnectionKind.Usb, 45921, 45922, parentDevice);
        }
	}
}
