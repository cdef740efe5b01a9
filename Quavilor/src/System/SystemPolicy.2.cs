/*
 * Tracks the machine policy HideFastUserSwitching in the registry and reports when it changes. The
 * single Current instance reads the value when it is created. StartSystemPolicyWatcher rereads it
 * and subscribes a MonitorRegistry to the policy key. On each change the callback rereads the
 * value and raises HideFastUserSwitchingChanged only when it differs from the stored one.
 */
using System;
using System.Security.Policy;
using Microsoft.Win32;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.SystemServices
{
    public class SystemPolicy
    {
        #region Variables

        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE, and both the read and the watcher use it.
        /// </summary>
        const string SystemPolicySubKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";

        MonitorRegistry _monitorRegistry = null;
        #endregion


        #region Properties

        static SystemPolicy _current;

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

        public bool HideFastUserSwitching { get; private set; }
        #endregion


        #region Event Handler

        public event EventHandler<bool> HideFastUserSwitchingChanged;
        #endregion


        #region Class

        private SystemPolicy()
        {
            HideFastUserSwitching = GetHideFastUserSwitching();
        }

        /// <summary>
        /// Only a DWORD of exactly 1 counts as hidden. Zero, any other number and whatever the
        /// reader returns for a missing value all give false.
        /// </summary>
        private bool GetHideFastUserSwitching()
        {
            int dword = RegistrySettings.GetLocalMachineDWord(SystemPolicySubKey, "HideFastUserSwitching");

            if (dword == 1)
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

            // Rereading before subscribing resets the baseline, so a change made while no watcher
            // was running is not reported as an event.
            HideFastUserSwitching = GetHideFastUserSwitching();

            // Detaches the handler and drops the old monitor before a new one is created, so the
            // old monitor no longer calls this class.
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
        /// A change to any value under the key triggers this handler, and the comparison filters
        /// out changes to other values.
        /// </summary>
        private void _monitorRegistry_RegistryChanged(object sender, EventArgs e)
        {
            bool hideFastUserSwitch = GetHideFastUserSwitching();

            if(hideFastUserSwitch != HideFastUserSwitching)
            {
                LogManager.Instance.Write($"HideFastUserSwitching : {hideFastUserSwitch}");
                // Handlers run before the property is updated: the argument carries the new value
                // while Current.HideFastUserSwitching still holds the old one. The sender passed
                // along is the MonitorRegistry.
                HideFastUserSwitchingChanged?.Invoke(sender, hideFastUserSwitch);
                HideFastUserSwitching = hideFastUserSwitch;
            }
        }

        #endregion
    }
}
