/*
 * Tracks the HideFastUserSwitching policy value in the local machine registry through one shared
 * instance. The value is read when the instance is created. StartSystemPolicyWatcher refreshes it
 * and installs a registry monitor whose change handler re-reads it and raises
 * HideFastUserSwitchingChanged only when it differs. StopSystemPolicyWatcher detaches and drops
 * the monitor.
 */
using Microsoft.Win32;
using System;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.SystemServices
{
    public class SystemPolicy
    {
        private const string SystemPolicySubKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        private MonitorRegistry _monitorRegistry;

        public event EventHandler<bool> HideFastUserSwitchingChanged;

        private static SystemPolicy _current;
        /// <summary>
        /// Created lazily on first access; later calls return the same instance.
        /// </summary>
        public static SystemPolicy Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new SystemPolicy();
                }
                return _current;
            }
        }

        public bool HideFastUserSwitching
        {
            get;
            private set;
        }

        private SystemPolicy()
        {
            HideFastUserSwitching = GetHideFastUserSwitching();
        }

        private bool GetHideFastUserSwitching()
        {
            int hideFastUserSwitching = RegistrySettings.GetLocalMachineDWord(SystemPolicySubKey, "HideFastUserSwitching");

            // Only a value of exactly 1 means hidden; any other value returns false.
            if (hideFastUserSwitching == 1)
            {
                return true;
            }

            return false;
        }

        public void StartSystemPolicyWatcher()
        {
            LogManager.Instance.Write("In");
            if (_monitorRegistry != null)
            {
                _monitorRegistry.StopMonitorRegistry();
            }

            // Refreshing before the new monitor starts makes the baseline current, so the event
            // fires only for changes made after this point.
            HideFastUserSwitching = GetHideFastUserSwitching();

            // Unhooks the handler and clears the field, so the old monitor can raise no more
            // events before it is replaced.
            StopSystemPolicyWatcher();

            _monitorRegistry = new MonitorRegistry();
            _monitorRegistry.RegistryChanged += _monitorRegistry_RegistryChanged;
            _monitorRegistry.StartMonitorRegistry(RegistryHive.LocalMachine, SystemPolicySubKey);
        }

        public void StopSystemPolicyWatcher()
        {
            LogManager.Instance.Write("In");

            if (_monitorRegistry != null)
            {
                _monitorRegistry.RegistryChanged -= _monitorRegistry_RegistryChanged;
                _monitorRegistry.StopMonitorRegistry();
                _monitorRegistry = null;
            }
        }
        /// <summary>
        /// Any change under the key triggers a re-read, but changes to other values raise nothing.
        /// </summary>
        private void _monitorRegistry_RegistryChanged(object sender, EventArgs e)
        {
            bool value = GetHideFastUserSwitching();
            if (value != HideFastUserSwitching)
            {
                LogManager.Instance.Write("HideFastUserSwitching : " + value);
                // Raised before the property is updated, so a handler that reads
                // HideFastUserSwitching still sees the old value. With false stored and the
                // registry set to 1, handlers receive true while the property is still false.
                HideFastUserSwitchingChanged?.Invoke(sender, value);
                HideFastUserSwitching = value;
            }
        }
    }
}
