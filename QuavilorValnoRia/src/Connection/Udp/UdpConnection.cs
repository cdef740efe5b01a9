/*
 * Keeps one shared UDP discovery session that looks for a requested device id and passes matches
 * on to subscribers. StartSpecificDeviceWatcher resets any running session, records the id and
 * creates a UdpWatcher. The watcher's Added callbacks are filtered against the recorded ids before
 * DeviceFound is raised, and its completion is passed on as EnumerationCompleted. Stopping
 * detaches the handlers, stops the watcher and empties the id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Udp
{
    public class UdpConnection
    {
        /// <summary>
        /// Ids whose announcements are passed on. Every parameterless stop clears it, so after a
        /// start it holds just the id given to that start.
        /// </summary>
        private List<string> QueringDeviceIds = new List<string>();
        private IConnectionWatcher _udpWatcher;

        private static UdpConnection _instance;
        public static UdpConnection Instance
        {
            get
            {
                // Created on first access and reused afterwards.
                if (_instance == null)
                {
                    _instance = new UdpConnection();
                }
                return _instance;
            }
        }

        public event EventHandler<ConnectionInformation> DeviceFound;
        public event EventHandler<object> EnumerationCompleted;

        public string TargetIp { get; private set; }

        public void StartSpecificDeviceWatcher(string deviceId, string targetIp, int advertisingIntervalSeconds, int advertisingMaxCount)
        {
            LogManager.Instance.Write("deviceId : " + deviceId + ", targetIp : " + targetIp);
            try
            {
                // Stored before the reset so that the Added filter compares against the new
                // target.
                TargetIp = targetIp;
                // Tears down the previous watcher and clears the id list, so each start begins
                // from one id and a fresh watcher. Without this reset, the null check below would
                // keep the old watcher and its old target.
                StopSpecificDeviceWatcher();
                lock (this)
                {
                    // A null or empty id leaves the connection stopped, because the reset above
                    // has already run.
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        QueringDeviceIds.Add(deviceId);
                        if (_udpWatcher == null)
                        {
                            // Receives on 45920 and advertises on 45919, following the parameter
                            // order of CreateWatcher.
                            _udpWatcher = UdpWatcher.CreateWatcher(45920, 45919, targetIp, deviceId, advertisingIntervalSeconds, advertisingMaxCount);
                            _udpWatcher.Added += _udpWatcher_Added;
                            _udpWatcher.EnumerationCompleted += _udpWatcher_EnumerationCompleted;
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
                        _udpWatcher.EnumerationCompleted -= _udpWatcher_EnumerationCompleted;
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
                // Removing an id that is not in the list changes nothing. The watcher is stopped
                // only once the last id is gone.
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
                LogManager.Instance.Write("ID : " + e.DeviceId + ", remoteAddress : " + e.RemoteAddress + ", "
                    + "TargetIp : " + TargetIp);
                // For the loopback target every announcement is forwarded. Otherwise only
                // announcements whose DeviceId is in the list pass: with the list {"A"}, "A" is
                // raised and "B" is dropped.
                if (TargetIp != "127.0.0.1")
                {
                    if (QueringDeviceIds != null && QueringDeviceIds.Any() && QueringDeviceIds.Any(x => x == e.DeviceId))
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

        private void _udpWatcher_EnumerationCompleted(IConnectionWatcher sender, object e)
        {
            // Raised again with this connection as the sender. By this point the watcher has
            // already stopped itself.
            EnumerationCompleted?.Invoke(this, e);
        }
    }
}
