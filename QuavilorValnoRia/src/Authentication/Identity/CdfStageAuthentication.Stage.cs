/*
 * Handles the secondary-factor sign-in stages. OnAuthenticationStageChanged records each stage and
 * raises AuthenticationStageChanged, then shows the ready-to-sign-in message while waiting for the
 * user. While credentials are collected it subscribes to data changes and completion, stores the
 * process type and start time, and starts unlock authentication through
 * MultiAuthenticationManager. StopCdfStageAuthentication undoes this: it removes the handlers,
 * stops authentication, and resets the stage and process type both in the instance and in
 * AuthenticationLocalSettings.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Security.Authentication.Identity.Provider;
using Windows.Storage;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Cdf Stage Authentication : stage handling
    /// </summary>
    public partial class CdfStageAuthentication
    {
        #region Public Method

        /// <summary>
        /// Stop Cdf Stage Authentication
        /// </summary>
        public void StopCdfStageAuthentication()
        {
            LogManager.Instance.Write("In");

            // The handlers come off before StopAuthentication runs, so events raised synchronously
            // while stopping reach none of them.
            SecondaryAuthenticationFactorAuthentication.AuthenticationStageChanged -= SecondaryAuthenticationFactorAuthentication_AuthenticationStageChanged;
            ApplicationData.Current.DataChanged -= Current_DataChanged;
            MultiAuthenticationManager.Instance.AuthenticationCompleted -= Instance_AuthenticationCompleted;
            MultiAuthenticationManager.Instance.StopAuthentication();

            // The reset goes both to the instance and to the stored setting, so a later read from
            // settings also gives None.
            CurrentStage = SecondaryAuthenticationFactorAuthenticationStage.NotStarted;
            AuthenticationProcessType = AuthenticationProcessType.None;
            AuthenticationLocalSettings.AuthenticationProcess = AuthenticationProcessType.None;
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Keeps the current stage and acts on it: the sign-in message while waiting for the user,
        /// and authentication with the unlock devices while credentials are collected.
        /// </summary>
        /// <param name="stage">Authentication stage</param>
        private async void OnAuthenticationStageChanged(SecondaryAuthenticationFactorAuthenticationStage stage)
        {
            LogManager.Instance.Write($"stage : {stage.ToString()}");

            CurrentStage = stage;
            // The stage is stored before listeners are told, so a handler that reads CurrentStage
            // sees the new value.
            AuthenticationStageChanged?.Invoke(this, stage);

            // The method is async void and has no caller to return an exception to, so every
            // failure is caught and logged here.
            try
            {
                switch (stage)
                {
                    case SecondaryAuthenticationFactorAuthenticationStage.WaitingForUserConfirmation:
                        {
                            // No message is shown when the device name is null or empty.
                            string deviceName = await GetDeviceName();
                            if (!string.IsNullOrEmpty(deviceName))
                            {
                                await AuthenticationManager.ShowReadyToSignInMessage(deviceName);
                            }
                        }
                        break;

                    case SecondaryAuthenticationFactorAuthenticationStage.CollectingCredential:
                        {
                            // Removing each handler before adding it keeps a single subscription
                            // even when this stage arrives again.
                            ApplicationData.Current.DataChanged -= Current_DataChanged;
                            ApplicationData.Current.DataChanged += Current_DataChanged;
                            MultiAuthenticationManager.Instance.AuthenticationCompleted -= Instance_AuthenticationCompleted;
                            MultiAuthenticationManager.Instance.AuthenticationCompleted += Instance_AuthenticationCompleted;

                            // Both values are written before authentication starts.
                            AuthenticationLocalSettings.AuthenticationProcess = AuthenticationProcessType;
                            // DateTime.Now.Ticks counts 100-nanosecond units of local time; this
                            // setter also signals the change.
                            AuthenticationLocalSettings.AuthenticationStartedTicks = DateTime.Now.Ticks;

                            // Authentication starts only when the display is on and the screen
                            // saver is not running; otherwise the handlers stay subscribed and
                            // nothing starts here.
                            if (AuthenticationLocalSettings.IsDisplayOn && !AuthenticationLocalSettings.IsRunningScreeSaver)
                            {
                                MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.Unlock);
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the stage stored above stays as it is.
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        #endregion
    }
}
