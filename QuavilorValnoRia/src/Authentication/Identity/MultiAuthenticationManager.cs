/*
 * Starts and stops authentication for several companion devices at once, keeping one
 * AuthenticationManager per started run in a list guarded by a lock on the instance. A run starts
 * either from a device ID, looked up among the registered companion devices, or from a
 * CompanionDeviceInfo. Each new manager has this class's completion handler attached before it
 * starts. StopAuthentication detaches that handler from every manager, stops each one and empties
 * the list.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Manages AuthenticationManagers.
    /// </summary>
    public partial class MultiAuthenticationManager
    {
        /// <summary>
        /// Created on the first read of Instance. The constructor is private, so this is the only
        /// instance callers can obtain.
        /// </summary>
        private static MultiAuthenticationManager _instance;

        // for multiple devices
        private List<AuthenticationManager> Authentications { get; set; }

        /// <summary>
        /// Event raised when the authentication is completed successfully or failed.
        /// </summary>
        public event Windows.Foundation.TypedEventHandler<AuthenticationManager, AuthenticationCompletedEventArgs> AuthenticationCompleted;

        /// <summary>
        /// Gets the singleton instance of MultiAuthenticationManager.
        /// </summary>
        public static MultiAuthenticationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MultiAuthenticationManager();
                }

                return _instance;
            }
        }


        MultiAuthenticationManager()
        {
            Authentications = new List<AuthenticationManager>();
        }

        /// <summary>
        /// Starts authentication.
        /// </summary>
        /// <param name="deviceId">Device Identifier.</param>
        public void StartAuthentication(string deviceId, AuthenticationKind authenticationKind)
        {
            // device is null when no registered device has this ID or the lookup itself returns
            // null. In that case the other overload does nothing.
            var device = RegistrationManager.FindCompanionDevices()?.FirstOrDefault(x => x.DeviceId == deviceId);
            StartAuthentication(device, authenticationKind);
        }

        /// <summary>
        /// Starts authentication.
        /// </summary>
        /// <param name="device">Specifies the device.</param>
        public async void StartAuthentication(CompanionDeviceInfo device, AuthenticationKind authenticationKind)
        {
            LogManager.Instance.Write("authenticationKind : " + authenticationKind.ToString());

            try
            {
                if (device != null)
                {
                    // The handler is attached before the manager joins the list and starts, so a
                    // completion raised during StartAuthentication is not missed.
                    var authenticationManager = AuthenticationManager.Create(device, authenticationKind);
                    authenticationManager.AuthenticationCompleted += AuthenticationManager_AuthenticationCompleted;
                    lock (this)
                    {
                        Authentications.Add(authenticationManager);
                    }

                    // Called outside the lock, so the lock is held only for the list change.
                    authenticationManager.StartAuthentication();
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so failures are only logged here and callers never see
                // an exception.
                LogManager.Instance.WriteException(ex);
            }

        }
        

        /// <summary>
        /// Stops authentication.
        /// </summary>
        public void StopAuthentication()
        {
            LogManager.Instance.Write("In");

            lock (this)
            {
                if (Authentications.Any())
                {
                    foreach (var auth in Authentications)
                    {
                        // Detached first, so from this point the handler no longer hears from this
                        // manager.
                        auth.AuthenticationCompleted -= AuthenticationManager_AuthenticationCompleted;
                        auth.StopAuthentication();
                    }

                    // After clearing, this class holds no references to the managers, and a later
                    // start creates new ones.
                    Authentications.Clear();
                }
            }
        }

    }
}
