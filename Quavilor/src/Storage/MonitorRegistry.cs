/*
 * Watches a registry key and its subtree for value changes on a background thread and raises
 * RegistryChanged for each one. StartMonitorRegistry stores the hive and subkey, creates a fresh
 * event and starts the thread. The thread arms RegNotifyChangeKeyValue in asynchronous mode and
 * blocks on the event. StopMonitorRegistry clears the started flag and signals the event so the
 * blocked thread wakes, sees it has been stopped, and exits. Both public methods lock on the
 * instance, and a new start first stops any running monitor.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Microsoft.Win32;
using System.Threading;

namespace Quavilor.Storage
{
    public class MonitorRegistry
    {
        /// <summary>
        /// Flags passed as the notify filter; only LAST_SET is used below, so only changes to
        /// values are reported, not key renames, attribute changes or security changes.
        /// </summary>
        public enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 0x1u,
            ATTRIBUTES = 0x2u,
            LAST_SET = 0x4u,
            SECURITY = 0x8u
        }

        #region APIs
        /// <summary>
        /// With asynchronous set to true, the call returns immediately and the given event is
        /// signalled on the next matching change. Each call arms only one notification, so it has
        /// to be called again after each wake-up. Zero means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        private static extern int RegNotifyChangeKeyValue(System.Runtime.InteropServices.SafeHandle hKey, bool watchSubtree, REG_NOTIFY_CHANGE notifyFilter, System.Runtime.InteropServices.SafeHandle hEvent, bool asynchronous);
        #endregion

        public RegistryHive Hive { get; private set; }
        public string Subkey { get; private set; }

        #region Members

        private Thread _monitorThread = null;
        /// <summary>
        /// Shared between the public methods and the monitor thread. StopMonitorRegistry sets,
        /// disposes and clears it.
        /// </summary>
        private AutoResetEvent _changedEvent = null;

        private bool _isStarted = false;

        #endregion

        #region Events

        public event EventHandler<EventArgs> RegistryChanged;

        #endregion

        /// <summary>
        /// Start Monitor Registry
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="subkey"></param>
        public void StartMonitorRegistry(RegistryHive hive, string subkey)
        {

            try
            {
                lock (this)
                {
                    // Restarting stops the previous monitor first. That thread is not joined; it
                    // exits on its own once it finds it is no longer the current monitor thread.
                    if (_monitorThread != null)
                    {
                        StopMonitorRegistry();
                    }

                    Hive = hive;
                    Subkey = subkey;
                    _isStarted = true;
                    _changedEvent = new AutoResetEvent(false);


                    _monitorThread = new Thread(MonitorRegistryThread);
                    _monitorThread.IsBackground = true;
                    _monitorThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
            }

        }

        /// <summary>
        /// Monitor Registry Thread
        /// </summary>
        private void MonitorRegistryThread()
        {
            try
            {
                using (RegistryKey root = OpenView(this.Hive))
                {
                    using (RegistryKey key = root.OpenSubKey(this.Subkey))
                    {
                        if (key != null)
                        {
                            // Kept in a local because StopMonitorRegistry sets the field to null;
                            // this thread goes on using the instance it started with.
                            AutoResetEvent changedEvent = _changedEvent;

                            // The thread-identity check ends a superseded thread after a restart,
                            // even though _isStarted is true again for the new one.
                            while (_isStarted && _monitorThread == Thread.CurrentThread)
                            {
                                // A nonzero result, for example when the key handle is no longer
                                // valid, ends monitoring without raising an event.
                                if (RegNotifyChangeKeyValue(key.Handle, true,
                                    REG_NOTIFY_CHANGE.LAST_SET, changedEvent.SafeWaitHandle, true) != 0)
                                    break;

                                // StopMonitorRegistry sets this event to wake the wait. The
                                // checks below keep that wake-up from being reported as
                                // a change.
                                changedEvent.WaitOne();

                                if (_isStarted && _monitorThread == Thread.CurrentThread)
                                {
                                    RegistryChanged?.Invoke(this, new EventArgs());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
            }
        }

        /// <summary>
        /// Stop Monitor Registry
        /// </summary>
        public void StopMonitorRegistry()
        {
            lock (this)
            {
                // The flag is cleared before the event is set, so the woken thread sees the stop
                // and does not raise RegistryChanged.
                _isStarted = false;
                if (_changedEvent != null)
                {
                    _changedEvent.Set();
                    _changedEvent.Dispose();
                    _changedEvent = null;
                }

                if (_monitorThread != null)
                {
                    _monitorThread = null;
                }
            }
        }

        /// <summary>
        /// Open registry view
        /// </summary>
        /// <param name="registryHive"></param>
        /// <returns></returns>
        private static RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey regView;
            // Opens the 64-bit view on 64-bit Windows, so a 32-bit process watches the same keys
            // as a 64-bit one instead of the WOW64-redirected copy.
            if (Environment.Is64BitOperatingSystem)
                regView = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            else
                regView = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);

            return regView;
        }

    }//@end
}
