/*
 * Keeps one shared watcher that looks for specific devices over UDP and raises DeviceFound for the
 * devices asked for. StartSpecificDeviceWatcher records the wanted device ID and creates and
 * starts a UdpWatcher. The watcher's Added events are checked against the recorded IDs before
 * being passed on. When the target is the loopback address, every found device is passed on. The
 * start and full-stop paths guard the watcher and the ID list with a lock on the instance.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavilor.ValnoRia.Connection.Udp
{
    public class UdpConnection
    {
        /// <summary>
        /// The IDs whose discoveries are forwarded; removing the last one through the single-ID
        /// stop shuts the watcher down.
        /// </summary>
        private List<string> QueringDeviceIds = new List<string>();

        private IConnectionWatcher _udpWatcher;

        public string TargetIp { get; private set; }

        private static UdpConnection _instance;

        public event System.EventHandler<ConnectionInformation> DeviceFound;

        public static UdpConnection Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UdpConnection();
                }
                return _instance;
            }
        }

        public void StartSpecificDeviceWatcher(string deviceId, string targetIp, int advertisingIntervalSeconds, int advertisingMaxCount)
        {
            LogManager.Instance.Write("deviceId : " + deviceId + "targetIp : " + targetIp);

            try
            {
                TargetIp = targetIp;

                // Stopping first clears both the watcher and the list. After this call only the
                // newest device ID is wanted and a new watcher is always created. An empty
                // deviceId therefore just stops any search while TargetIp is still updated.
                StopSpecificDeviceWatcher();

                lock (this)
                {
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        QueringDeviceIds.Add(deviceId);
                        if (_udpWatcher == null)
                        {
                            _udpWatcher = UdpWatcher.CreateWatcher(45920, 45919, targetIp, deviceId, advertisingIntervalSeconds, advertisingMaxCount);
                            _udpWatcher.Added += _udpWatcher_Added;
                            _udpWatcher.StartWatcher();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        public void StopSpecificDeviceWatcher()
        {
            LogManager.Instance.Write("In");

            try
            {
                lock (this)
                {
                    if (_udpWatcher != null)
                    {
                        _udpWatcher.Added -= _udpWatcher_Added;
                        _udpWatcher.StopWatcher();
                        _udpWatcher = null;
                    }
                    QueringDeviceIds.Clear();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        public void StopSpecificDeviceWatcher(string deviceId)
        {
            LogManager.Instance.Write("deviceId : " + deviceId);
            if (!string.IsNullOrEmpty(deviceId))
            {
                // Removes one occurrence of the ID; the watcher stops only when no IDs remain.
                QueringDeviceIds.Remove(deviceId);
                if (!QueringDeviceIds.Any())
                {
                    StopSpecificDeviceWatcher();
                }
            }
        }

        private void _udpWatcher_Added(object sender, ConnectionInformation e)
        {
            if (e != null)
            {
                LogManager.Instance.Write("ID : " + e.DeviceId);

                if (TargetIp != "127.0.0.1")
                {
                    if (QueringDeviceIds.Any() && QueringDeviceIds.Any(x => x == e.DeviceId))
                    {
                        DeviceFound?.Invoke(this, e);
                    }
                }
                else
                {
                    DeviceFound?.Invoke(this, e);
                }
            }
        }
    }
}
