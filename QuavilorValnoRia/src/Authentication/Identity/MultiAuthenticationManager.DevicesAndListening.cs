/*
 * Starts companion-device authentication against one or more registered devices and also listens
 * for authentications begun from a companion device, sending both kinds of result into one
 * completion handler. StartAuthentication picks a device list by kind, creates one
 * AuthenticationManager per device, adds it to the shared Authentications collection under
 * lock(this) and starts it. StartListen and StopListen keep at most one listener, guarded by
 * _isListening. The handler forwards every result through AuthenticationCompleted, then calls
 * StopAuthentication on success or removes just the failed sender from Authentications.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// This class manages authentication of multiple devices, which support local companion authentication.
    /// </summary>
    public partial class MultiAuthenticationManager
    {
        /// <summary>
        /// Set before the listener is created, so a second StartListen only logs instead of making
        /// a second listener; StopListen clears it.
        /// </summary>
        private bool _isListening;

        /// <summary>
        /// Null whenever no listener is active; the completion handler compares sender against it
        /// to tell listener results from per-device ones.
        /// </summary>
        private AuthenticationManager AuthenticationListener { get; set; }

        /// <summary>
        /// Start authentication process with companion device.
        /// If there are multiple devices which match with the condition of authenticationKind, authentication process will be proceeded to the devices.
        /// </summary>
        /// <param name="authenticationKind">authenticationKind for specific device type or authentication process</param>
        public async void StartAuthentication(AuthenticationKind authenticationKind)
        {
            LogManager.Instance.Write("authenticationKind : " + authenticationKind.ToString());
            List<CompanionDeviceInfo> devices = null;

            // InApp and Register both search the UserAndApp scope, and SilentBioemtrics and
            // SilentPhone both use the phone-only list, so each pair targets the same devices.
            switch (authenticationKind)
            {
                case AuthenticationKind.InApp:
                    devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
                    break;

                case AuthenticationKind.Register:
                    devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
                    break;

                case AuthenticationKind.SilentBioemtrics:
                    devices = await GetPhoneDevices();
                    break;

                case AuthenticationKind.SilentPhone:
                    devices = await GetPhoneDevices();
                    break;

                case AuthenticationKind.SilentWatch:
                    devices = await GetWatchDevices();
                    break;

                case AuthenticationKind.Unlock:
                    devices = await GetUnlockDevices();
                    break;
            }

            // Each found device gets its own manager, so with two registered phones two
            // authentications run side by side until one result ends them in the handler.
            foreach (var device in devices)
            {

                var authentication = AuthenticationManager.Create(device, authenticationKind);
                // Subscribed before StartAuthentication so that a completion raised while starting
                // still reaches the handler.
                authentication.AuthenticationCompleted += AuthenticationManager_AuthenticationCompleted;
                // Locked because the completion handler removes entries from the same collection
                // under the same lock, possibly while this loop is still adding.
                lock(this)
                {
                    Authentications.Add(authentication);
                }
                authentication.StartAuthentication();
            }
        }


        /// <summary>
        /// Prefers the current user's devices and falls back to all users only when the user has
        /// none: with 0 user devices and 3 system devices it returns those 3, and with 1 user
        /// device it returns that 1 without querying the system scope.
        /// </summary>
        public async Task<List<CompanionDeviceInfo>> GetUnlockDevices()
        {
            List<CompanionDeviceInfo> devices = new List<CompanionDeviceInfo>();

            //Find device in user, if there is no device in user, find devices in system
            List<CompanionDeviceInfo> userDevices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.User);
            if (!userDevices.Any())
            {
                LogManager.Instance.Write("No registered user device.");
                var systemDevices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsers);
                if (systemDevices.Any())
                {
                    foreach (var device in systemDevices)
                    {
                        devices.Add(device);
                    }
                }
                else
                {
                    LogManager.Instance.Write("No registered device.");
                }
            }
            else
            {
                foreach (var device in userDevices)
                {
                    devices.Add(device);
                }
            }

            return devices;
        }

        /// <summary>
        /// Returns a new list of phones from the UserAndApp scope, empty rather than null when none
        /// match.
        /// </summary>
        public async Task<List<CompanionDeviceInfo>> GetPhoneDevices()
        {
            List<CompanionDeviceInfo> devices = new List<CompanionDeviceInfo>();
            var phoneDevices = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).Where(x => x.Configuration.DeviceType == DeviceType.Phone);

            if (phoneDevices.Any())
            {
                foreach (var device in phoneDevices)
                {
                    devices.Add(device);
                }
            }
            return devices;
        }

        /// <summary>
        /// Same as GetPhoneDevices but keeps Wearable devices; StartAuthentication uses it for
        /// SilentWatch.
        /// </summary>
        public async Task<List<CompanionDeviceInfo>> GetWatchDevices()
        {
            List<CompanionDeviceInfo> devices = new List<CompanionDeviceInfo>();
            var watchDevices = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).Where(x => x.Configuration.DeviceType == DeviceType.Wearable);
            
            if (watchDevices.Any())
            {
                foreach (var device in watchDevices)
                {
                    devices.Add(device);
                }
            }
            return devices;
        }

        /// <summary>
        /// Searches the App scope rather than UserAndApp, then keeps only phones.
        /// </summary>
        public async Task<List<CompanionDeviceInfo>> GetInAppPhoneDevices()
        {
            List<CompanionDeviceInfo> devices = new List<CompanionDeviceInfo>();
            var appDevices = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.App)).Where(x => x.Configuration.DeviceType == DeviceType.Phone);

            if (appDevices.Any())
            {
                foreach (var device in appDevices)
                {
                    devices.Add(device);
                }
            }
            return devices;
        }

        /// <summary>
        /// Start to listen the authentication from companion device
        /// </summary>
        public void StartListen()
        {
            // Any exception from creating or starting the listener is only logged, so the caller
            // gets no error.
            try
            {
                LogManager.Instance.Write("In");
                if (!_isListening)
                {
                    _isListening = true;
                    AuthenticationListener = AuthenticationManager.CreateListener();
                    AuthenticationListener.AuthenticationCompleted += AuthenticationManager_AuthenticationCompleted;
                    AuthenticationListener.StartListen();
                }
                else
                {
                    LogManager.Instance.Write("Already listening...");
                }
            }
            catch(Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        /// <summary>
        /// Stop listening the authentication from companion device
        /// </summary>
        public void StopListen()
        {
            LogManager.Instance.Write("In");
            // Cleared unconditionally, so a later StartListen will always build a fresh listener.
            _isListening = false;
            if (AuthenticationListener != null)
            {
                // Unsubscribed before stopping, so nothing this listener raises while stopping
                // reaches the handler.
                AuthenticationListener.AuthenticationCompleted -= AuthenticationManager_AuthenticationCompleted;
                AuthenticationListener.StopListen();
                // Cleared so the handler no longer treats this instance as the listener and a new
                // StartListen can replace it.
                AuthenticationListener = null;
            }
        }

        private void AuthenticationManager_AuthenticationCompleted(AuthenticationManager sender, AuthenticationCompletedEventArgs args)
        {
            // A null sender is ignored entirely, including its args.
            if (sender != null)
            {
                // The listener keeps its subscription so it can report more than once, while each
                // per-device manager is unsubscribed after its single result.
                if (sender.Equals(AuthenticationListener))
                {
                    LogManager.Instance.Write("Listener authentication");
                }
                else
                {
                    sender.AuthenticationCompleted -= AuthenticationManager_AuthenticationCompleted;
                }

                if (args != null)
                {
                    LogManager.Instance.Write("ErrorCode : " + args.ErrorCode.ToString());
                    // Forwarded before stopping or removing, so subscribers see every result,
                    // failed ones included.
                    AuthenticationCompleted?.Invoke(sender, args);
                    // One success ends the whole round through StopAuthentication; a failure
                    // removes only that sender, leaving the other devices still running.
                    if (args.ErrorCode == CompanionDeviceErrorCode.Success)
                    {
                        //Stop the other authentications when one of the devices is authenticated successfully.
                        //AuthenticationManager will be intantiated again in next authentication process.
                        StopAuthentication();
                    }
                    else
                    {
                        // Same lock as the add in StartAuthentication.
                        lock (this)
                        {
                            Authentications.Remove(sender);
                        }
                    }            
                }
            }
        }
    }
}
