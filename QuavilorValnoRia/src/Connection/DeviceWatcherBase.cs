/*
 * Wraps a Windows DeviceWatcher created from a device selector string and passes its lifecycle on
 * through IConnectionWatcher events. The constructor creates the watcher but hooks only its
 * Stopped and EnumerationCompleted events. Added, Updated and Removed fire only when a derived
 * class calls OnAdded, OnUpdated or OnRemoved. StartWatcher and StopWatcher take a lock on this
 * instance and check the watcher status before acting. When enumeration completes, the watcher is
 * stopped before EnumerationCompleted is raised, so listeners get one enumeration pass rather than
 * ongoing change notifications.
 */
using System;
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Quavilor.ValnoRia.Connection
{
    public class DeviceWatcherBase : IConnectionWatcher
    {
		#region Event Handlers
		public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
		public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
		public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
		public event TypedEventHandler<IConnectionWatcher, object> Stopped;
		public event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;
		#endregion

		public DeviceWatcher DeviceWatcher { get; private set; }
		public string ConnectionDeviceQueryString { get; private set; }

		protected DeviceWatcherBase(string connectionDeviceQueryString, string[] propertyKeys, DeviceInformationKind deviceInformationKind)
		{
			this.ConnectionDeviceQueryString = connectionDeviceQueryString;
			// The property keys and kind go straight to DeviceInformation.CreateWatcher; the
			// watcher exists from construction but does not run until StartWatcher is called.
			this.DeviceWatcher = this.CreateConnectionWatcher(connectionDeviceQueryString, propertyKeys, deviceInformationKind);

			this.DeviceWatcher.Stopped += this.DeviceWatcher_Stopped;
			this.DeviceWatcher.EnumerationCompleted += this.DeviceWatcher_EnumerationCompleted;
		}

		private DeviceWatcher CreateConnectionWatcher(string connectionDeviceQueryString, string[] propertyKeys, DeviceInformationKind deviceInformationKind)
		{
			LogManager.Instance.Write("", "CreateConnectionWatcher");
			DeviceWatcher watcher = DeviceInformation.CreateWatcher(connectionDeviceQueryString, propertyKeys, deviceInformationKind);

			return watcher;
		}

		public void StartWatcher()
		{
			LogManager.Instance.Write("In", "StartWatcher");

			try
			{
				lock (this)
				{
					if (this.DeviceWatcher != null)
					{
						// Start is skipped only when the watcher is already Started; an exception
						// from Start in any other state is logged and swallowed, so callers get no
						// failure signal.
						if (this.DeviceWatcher.Status != DeviceWatcherStatus.Started)
						{
							this.DeviceWatcher.Start();
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex, "StartWatcher");
			}
		}

		public void StopWatcher()
		{
			LogManager.Instance.Write("In", "StopWatcher");

			try
			{
				lock (this)
				{
					if (this.DeviceWatcher != null)
					{
						// Stop is issued only from Started or EnumerationCompleted; Created,
						// Stopping, Stopped and Aborted are left alone.
						if (this.DeviceWatcher.Status == DeviceWatcherStatus.Started
							|| this.DeviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
						{
							this.DeviceWatcher.Stop();
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex, "StopWatcher");
			}
		}

		protected void OnAdded(IConnectionWatcher connectionWatcher, ConnectionInformation connectionInformation)
		{
			this.Added?.Invoke(connectionWatcher, connectionInformation);
		}

		protected void OnUpdated(IConnectionWatcher connectionWatcher, ConnectionInformationUpdate connectionInformationUpdate)
		{
			this.Updated?.Invoke(connectionWatcher, connectionInformationUpdate);
		}

		protected void OnRemoved(IConnectionWatcher connectionWatcher, ConnectionInformationUpdate connectionInformationUpdate)
		{
			this.Removed?.Invoke(connectionWatcher, connectionInformationUpdate);
		}

		/// <summary>
		/// Re-raises the event with this wrapper as sender, not the underlying DeviceWatcher; it
		/// fires once a stop, including the one from StopWatcher, has finished.
		/// </summary>
		private void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
		{
			LogManager.Instance.Write("In", "DeviceWatcher_Stopped");

			this.Stopped?.Invoke(this, args);
		}

		private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
		{
			LogManager.Instance.Write("In", "DeviceWatcher_EnumerationCompleted");

			// Stopping here moves the watcher toward Stopped, and DeviceWatcher_Stopped will then
			// raise Stopped, so a completed enumeration is followed by a Stopped event as well.
			this.StopWatcher();
			this.EnumerationCompleted?.Invoke(this, args);
		}
    }
}
