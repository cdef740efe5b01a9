/*
 * Wraps a platform DeviceWatcher that is built from a query string, property keys and an
 * information kind. The watcher's Stopped and EnumerationCompleted events are relayed with this
 * wrapper as the sender. Derived classes raise Added, Updated and Removed through the protected On
 * methods. When enumeration completes, the wrapper stops the watcher itself, so each StartWatcher
 * produces one enumeration pass followed by Stopped. Start and stop share a lock and status
 * checks, and their exceptions are logged rather than thrown.
 */
using System;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection
{
    public class DeviceWatcherBase : IConnectionWatcher
    {

        public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        public event TypedEventHandler<IConnectionWatcher, object> Stopped;
        public event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;

        public DeviceWatcher DeviceWatcher { get; private set; }
        public string ConnectionDeviceQueryString { get; private set; }

        /// <summary>
        /// The watcher is created here but not started, and only its Stopped and
        /// EnumerationCompleted events are subscribed.
        /// </summary>
        protected DeviceWatcherBase(string connectionDeviceQueryString, string[] propertyKeys, DeviceInformationKind deviceInformationKind)
        {
            ConnectionDeviceQueryString = connectionDeviceQueryString;

            DeviceWatcher = CreateConnectionWatcher(connectionDeviceQueryString, propertyKeys, deviceInformationKind);

            DeviceWatcher.Stopped += DeviceWatcher_Stopped;
            DeviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
        }

        private DeviceWatcher CreateConnectionWatcher(string connectionDeviceQueryString, string[] propertyKeys, DeviceInformationKind deviceInformationKind)
        {
            LogManager.Instance.Write();
            return DeviceInformation.CreateWatcher(connectionDeviceQueryString, propertyKeys, deviceInformationKind);
        }

        public void StartWatcher()
        {
            LogManager.Instance.Write("In");
            try
            {
                // Locking on the instance keeps StartWatcher and StopWatcher from checking and
                // changing status at the same time.
                lock (this)
                {
                    // The check skips a watcher that is already Started. In a state where the
                    // platform forbids Start, such as while stopping, the exception is caught
                    // below and logged.
                    if (DeviceWatcher != null && DeviceWatcher.Status != DeviceWatcherStatus.Started)
                    {
                        DeviceWatcher.Start();
                    }
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        /// <summary>
        /// DeviceWatcher.Stop is only valid in the Started and EnumerationCompleted states, hence the
        /// status check.
        /// </summary>
        public void StopWatcher()
        {
            LogManager.Instance.Write("In");
            try
            {
                lock (this)
                {
                    // This covers the Started and EnumerationCompleted states. A call in any other
                    // state does nothing.
                    if (DeviceWatcher != null && (DeviceWatcher.Status == DeviceWatcherStatus.Started
                        || DeviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
                    {
                        DeviceWatcher.Stop();
                    }
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        protected void OnAdded(IConnectionWatcher connectionWatcher, ConnectionInformation connectionInformation)
        {
            // The null-conditional call makes raising an event with no subscribers do nothing.
            Added?.Invoke(connectionWatcher, connectionInformation);
        }

        protected void OnUpdated(IConnectionWatcher connectionWatcher, ConnectionInformationUpdate connectionInformationUpdate)
        {
            Updated?.Invoke(connectionWatcher, connectionInformationUpdate);
        }

        protected void OnRemoved(IConnectionWatcher connectionWatcher, ConnectionInformationUpdate connectionInformationUpdate)
        {
            Removed?.Invoke(connectionWatcher, connectionInformationUpdate);
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            LogManager.Instance.Write("In");
            // Subscribers receive this wrapper as the sender instead of the platform watcher.
            Stopped?.Invoke(this, args);
        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            LogManager.Instance.Write("In");
            // The watcher is stopped before subscribers are told that enumeration completed. The
            // Stopped event follows once the platform finishes stopping.
            StopWatcher();
            EnumerationCompleted?.Invoke(this, args);
        }
    }
}
