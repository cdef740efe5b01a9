/*
 * Tracks the Windows secondary authentication factor stage for a companion device and passes each
 * stage to OnAuthenticationStageChanged, which raises it to subscribers.
 * StartCdfStageAuthenticationAsync stores the process type, resets CurrentStage, reports the stage
 * the platform holds right now, and then hooks the platform's static stage-changed event so that
 * later stages take the same path. A single lazily created instance holds the stage and process
 * type for all callers. Other handlers set the stage back to NotStarted and stop authentication
 * when the display turns off or the screen saver starts, and they show a retry prompt when
 * authentication ends with an error.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Threading.Tasks;
using System.Linq;
using Windows.Security.Authentication.Identity.Provider;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Cdf Stage Authentication
    /// </summary>
    public partial class CdfStageAuthentication
    {
        /// <summary>
        /// Backing field for Instance. It stays null until Instance is first read.
        /// </summary>
        private static CdfStageAuthentication _instance;

        #region Event
        /// <summary>
        /// Fired when authentication stage changed
        /// </summary>
        public event EventHandler<SecondaryAuthenticationFactorAuthenticationStage> AuthenticationStageChanged;
        #endregion
        
        #region Property
        /// <summary>
        /// Current Authentication Stage
        /// </summary>
        public SecondaryAuthenticationFactorAuthenticationStage CurrentStage { get; private set; }

        /// <summary>
        /// Authentication Process Type
        /// </summary>
        public AuthenticationProcessType AuthenticationProcessType { get; private set; }

        /// <summary>
        /// Singleton Instance
        /// </summary>
        public static CdfStageAuthentication Instance
        {
            get
            {
                // The instance is created on the first read, and every later read returns that
                // same object.
                if (_instance == null)
                {
                    _instance = new CdfStageAuthentication();
                }
                return _instance;
            }
        }
        #endregion

        #region Public Method

        /// <summary>
        /// Start Cdf Stage Authentication
        /// </summary>
        /// <param name="authenticationProcessType">Authentication Process Type</param>
        /// <returns>Task</returns>
        public async Task StartCdfStageAuthenticationAsync(AuthenticationProcessType authenticationProcessType)
        {
            LogManager.Instance.Write($"authenticationProcessType : {authenticationProcessType.ToString()}");

            this.AuthenticationProcessType = authenticationProcessType;
            // The stage is set to NotStarted first, so CurrentStage has a known value while the
            // platform query below is still pending.
            CurrentStage = SecondaryAuthenticationFactorAuthenticationStage.NotStarted;
            // Authentication may already be under way when this runs, so the current stage is read
            // once here rather than waiting for the next change event.
            SecondaryAuthenticationFactorAuthenticationStageInfo currentStateInfo = await SecondaryAuthenticationFactorAuthentication.GetAuthenticationStageInfoAsync();
            OnAuthenticationStageChanged(currentStateInfo.Stage);

            // The handler is removed before it is added. If this method is called several times,
            // the handler is still attached only once and each stage is reported once. Removing a
            // handler that is not attached has no effect.
            SecondaryAuthenticationFactorAuthentication.AuthenticationStageChanged -= SecondaryAuthenticationFactorAuthentication_AuthenticationStageChanged;
            SecondaryAuthenticationFactorAuthentication.AuthenticationStageChanged += SecondaryAuthenticationFactorAuthentication_AuthenticationStageChanged;
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Get Device Name
        /// </summary>
        /// <returns>Device Name</returns>
        private async Task<string> GetDeviceName()
        {
            string deviceName = string.Empty;

            // Devices registered for the current user are preferred. If there are none, the first
            // device registered for any user is used. If no device is found at all, the method
            // returns an empty string.
            var companionDevices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.User);
            if (!companionDevices.Any())
            {
                LogManager.Instance.Write("No user registered device.");
                var allDevices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsers);
                if (allDevices.Any())
                {
                    deviceName = allDevices.FirstOrDefault().DeviceFriendlyName;
                }
                else
                {
                    LogManager.Instance.Write("No registered device.");
                }
            }
            else
            {
                deviceName = companionDevices.FirstOrDefault().DeviceFriendlyName;
            }

            return deviceName;
        }
        #endregion

        #region Eventhandler
        private void SecondaryAuthenticationFactorAuthentication_AuthenticationStageChanged(object sender, SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs e)
        {
            OnAuthenticationStageChanged(e.StageInfo.Stage);
        }

        private void Current_DataChanged(Windows.Storage.ApplicationData sender, object args)
        {
            // The changed key comes from ValnoRiaSettings, not from args. A key that matches
            // neither branch changes nothing.
            if (ValnoRiaSettings.DataChangedKey == "IsDisplayOn")
            {
                LogManager.Instance.Write("IsDisplayOn");
                // Authentication stops only when the display goes off. The display turning on does
                // not restart it.
                if (!AuthenticationLocalSettings.IsDisplayOn)
                {
                    CurrentStage = SecondaryAuthenticationFactorAuthenticationStage.NotStarted;
                    MultiAuthenticationManager.Instance.StopAuthentication();
                }
            }
            else if (ValnoRiaSettings.DataChangedKey == "IsRunningScreeSaver")
            {
                LogManager.Instance.Write("IsRunningScreeSaver");
                if (AuthenticationLocalSettings.IsRunningScreeSaver)
                {
                    CurrentStage = SecondaryAuthenticationFactorAuthenticationStage.NotStarted;
                    MultiAuthenticationManager.Instance.StopAuthentication();
                }
            }
        }

        private async void Instance_AuthenticationCompleted(AuthenticationManager sender, AuthenticationCompletedEventArgs args)
        {
            if (args != null)
            {
                // No retry prompt is shown for Success or BluetoothDisconnected. Any other error
                // code shows one, and null args are ignored.
                if (args.ErrorCode != CompanionDeviceErrorCode.Success
                    && args.ErrorCode != CompanionDeviceErrorCode.BluetoothDisconnected)
                {
                    await AuthenticationManager.ShowRetryMessage();
                }
            }
        }
        #endregion
    }
}
