/*
 * Watches one registry key and its subtree on a background thread and raises RegistryChanged each
 * time a value under it is set. StartMonitorRegistry records Hive and Subkey before starting the
 * thread that reads them; StopMonitorRegistry clears the run flag and signals the shared
 * AutoResetEvent so the waiting thread wakes and leaves its loop. Start stops any running watcher
 * first, so an instance watches one key at a time.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Quavilor.Storage
{
    public class MonitorRegistry
    {
        /// <summary>
        /// Flag values for the notify filter of RegNotifyChangeKeyValue; they can be OR-ed
        /// together, though only LAST_SET, which reports value changes, is used here.
        /// </summary>
        public enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 0x1,
            ATTRIBUTES = 0x2,
            LAST_SET = 0x4,
            SECURITY = 0x8
        }

        [DllImport("Advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        private static extern int RegNotifyChangeKeyValue(SafeHandle hKey, bool watchSubtree, REG_NOTIFY_CHANGE notifyFilter, SafeHandle hEvent, bool asynchronous);

        public event EventHandler<EventArgs> RegistryChanged;

        public RegistryHive Hive { get; private set; }
        public string Subkey { get; private set; }

        private Thread _monitorThread;
        private AutoResetEvent _changedEvent;
        /// <summary>
        /// Volatile so the monitor thread sees a stop made on another thread instead of a cached
        /// value.
        /// </summary>
        private volatile bool _isStarted;

        public void StartMonitorRegistry(RegistryHive hive, string subkey)
        {
            try
            {
                lock (this)
                {
                    if (_monitorThread != null)
                    {
                        StopMonitorRegistry();
                    }

                    Hive = hive;
                    Subkey = subkey;

                    _isStarted = true;

                    _monitorThread = new Thread(MonitorRegistryThread);
                    // A background thread does not keep the process alive if StopMonitorRegistry
                    // is never called.
                    _monitorThread.IsBackground = true;
                    _monitorThread.Start();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
            }
        }

        private void MonitorRegistryThread()
        {
            try
            {
                using (RegistryKey view = OpenView(Hive))
                {
                    using (RegistryKey openSubKey = view.OpenSubKey(Subkey))
                    {
                        // If the subkey does not exist the thread ends at once without raising any
                        // event.
                        if (openSubKey != null)
                        {
                            _changedEvent = new AutoResetEvent(false);
                            while (_isStarted)
                            {
                                // A registration fires only once, so it is renewed on every pass;
                                // with asynchronous true the call returns at once and a later
                                // change signals _changedEvent. A nonzero result is a Win32 error
                                // code and ends watching.
                                int result = RegNotifyChangeKeyValue(openSubKey.Handle, true, REG_NOTIFY_CHANGE.LAST_SET, _changedEvent.SafeWaitHandle, true);
                                if (result != 0)
                                {
                                    break;
                                }
                                _changedEvent.WaitOne();

                                // StopMonitorRegistry also sets the event, so this flag tells a
                                // real change from a stop request.
                                if (_isStarted)
                                {
                                    // Handlers run on the monitor thread, and the next change is
                                    // not registered until they return.
                                    RegistryChanged?.Invoke(this, new EventArgs());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write(e.Message);
            }
        }

        /// <summary>
        /// Sets the flag before signalling, so the woken thread sees the stop and leaves its loop.
        /// The thread is joined before the event is released, unless called from the thread itself.
        /// </summary>
        public void StopMonitorRegistry()
        {
            lock (this)
            {
                _isStarted = false;
                if (_changedEvent != null)
                {
                    _changedEvent.Set();
                }

                if (_monitorThread != null)
                {
                    // A handler that calls StopMonitorRegistry runs on the monitor thread, and
                    // joining itself would never return.
                    if (_monitorThread != Thread.CurrentThread)
                    {
                        _monitorThread.Join();
                    }
                    _monitorThread = null;
                }

                if (_changedEvent != null)
                {
                    _changedEvent.Dispose();
                    _changedEvent = null;
                }
            }
        }

        private static RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey ret = null;
            // On 64-bit Windows the 64-bit view is opened even from a 32-bit process, so the
            // watched key is not the redirected WOW6432Node copy.
            if (Environment.Is64BitOperatingSystem)
            {
                ret = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            }
            else
            {
                ret = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
            }
            return ret;
        }
    }
}
