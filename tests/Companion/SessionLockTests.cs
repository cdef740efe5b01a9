using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Xunit;

namespace Quavilor.Tests.Companion
{
    /// <summary>
    /// Session lock and unlock start and stop the stage watcher and the phone listener, and the
    /// store app is told of each lock.
    /// </summary>
    public class SessionLockTests : CompanionSetup
    {
        private static CdfStageAuthentication Stage => CdfStageAuthentication.Instance;

        [Fact]
        public Task Lock_StartsStageWatcherAndListener_TellsStoreApp_UnlockStopsThem()
        {
            return WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
            {
                // An authenticated device is set first, so the lock can be seen clearing it.
                AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo(Phone.DeviceId, "00:00:00:00:00:00", Phone.Mac, new byte[32]);

                CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);

                Assert.NotNull(storeApp.WaitForCallback("OnSessionLocked"));
                Assert.True(await PhoneSession.Until(() => AuthenticationLocalSettings.AuthenticatedDevice == null));
                Assert.True(await PhoneSession.Until(() => Stage.AuthenticationProcessType == AuthenticationProcessType.Silent));
                // In Cdf mode with a registered device, locking opens the listener on the port.
                Assert.True(await PhoneSession.Until(() => CompanionSetup.IsListening(port)));

                CompanionSetup.SwitchSession(SessionSwitchReason.SessionUnlock);

                Assert.True(await PhoneSession.Until(() => !CompanionSetup.IsListening(port)));
                Assert.Equal(AuthenticationProcessType.None, Stage.AuthenticationProcessType);
            });
        }

        /// <summary>
        /// The listener must start again after an unlock has stopped it.
        /// </summary>
        [Fact]
        public Task LockAfterUnlock_ListensAgain()
        {
            return WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
            {
                CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);
                Assert.True(await PhoneSession.Until(() => CompanionSetup.IsListening(port)));
                CompanionSetup.SwitchSession(SessionSwitchReason.SessionUnlock);
                Assert.True(await PhoneSession.Until(() => !CompanionSetup.IsListening(port)));

                CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);

                Assert.True(await PhoneSession.Until(() => CompanionSetup.IsListening(port)));
            });
        }

        [Fact]
        public Task LockInBluetoothModeWithAPhone_WatchesTheStageWithoutListening()
        {
            return WithService(ValnoRiaConnectionType.Bluetooth, true, async (port, storeApp) =>
            {
                CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);

                Assert.True(await PhoneSession.Until(() => Stage.AuthenticationProcessType == AuthenticationProcessType.Silent));
                // The pause gives a listener time to appear, so the false check means it was never
                // started, not merely not yet.
                await Task.Delay(200);
                Assert.False(CompanionSetup.IsListening(port));
            });
        }

        [Fact]
        public Task LockWithoutRegisteredDevice_StartsNothing_ButTellsStoreApp()
        {
            // False here means no registered device. The lock is still reported to the store app.
            return WithService(ValnoRiaConnectionType.Cdf, false, async (port, storeApp) =>
            {
                CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);

                Assert.NotNull(storeApp.WaitForCallback("OnSessionLocked"));
                await Task.Delay(200);
                Assert.Equal(AuthenticationProcessType.None, Stage.AuthenticationProcessType);
                Assert.False(CompanionSetup.IsListening(port));
            });
        }

        [Fact]
        public async Task IsSessionLocked_FollowsTheLockScreen_AndDisplayStartsAndStopsTheListenerWhileLocked()
        {
            // The lock screen is shown before the service starts, so StartService finds the
            // session already locked. The finally block hides it so later tests do not start
            // locked.
            var lockScreen = CompanionSetup.ShowLockScreen();
            try
            {
                // Started on a locked PC: StartService locks as the session is.
                await WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
                {
                    Assert.True(storeApp.Call<bool>("IsSessionLocked"));
                    Assert.True(await PhoneSession.Until(() => CompanionSetup.IsListening(port)));

                    // While locked, turning the display off closes the listener and records
                    // IsDisplayOn as false.
                    CompanionSetup.SetDisplay(false);
                    Assert.True(await PhoneSession.Until(() => !CompanionSetup.IsListening(port)));
                    Assert.False(AuthenticationLocalSettings.IsDisplayOn);

                    CompanionSetup.SetDisplay(true);
                    Assert.True(await PhoneSession.Until(() => CompanionSetup.IsListening(port)));
                });
            }
            finally
            {
                CompanionSetup.HideLockScreen(lockScreen);
            }
        }

        [Fact]
        public Task DisplayOnWhileUnlocked_DoesNotListen()
        {
            return WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
            {
                Assert.False(storeApp.Call<bool>("IsSessionLocked"));

                // Cycling the display while unlocked must leave the listener closed.
                CompanionSetup.SetDisplay(false);
                CompanionSetup.SetDisplay(true);

                await Task.Delay(200);
                Assert.False(CompanionSetup.IsListening(port));
                Assert.True(AuthenticationLocalSettings.IsDisplayOn);
            });
        }

        /// <summary>
        /// When the sign-in screen starts authenticating, the screen saver state is read and watched (through user32,
        /// which is not here); the unlock stops the watcher.
        /// </summary>
        [Fact]
        public Task AuthenticationStarted_ReadsAndWatchesTheScreenSaver_UnlockStopsTheWatcher()
        {
            return WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
            {
                using (var log = new LogTail())
                {
                    CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);
                    // The screen saver is read in response to the authentication start time. The
                    // log is then checked with no wait.
                    AuthenticationLocalSettings.AuthenticationStartedTicks = DateTime.Now.Ticks;

                    Assert.Contains("[ScreenSaver][IsRunningScreenSaver]", log.Text);
                    Assert.Contains("at (wrapper managed-to-native) Quavilor.SystemServices.ScreenSaver.SystemParametersInfo", log.Text);
                    Assert.Contains("[ScreenSaver][StartScreenSaverWatcher]", log.Text);
                    // The screen saver is reported as not running, so the sign-in goes ahead.
                    Assert.False(AuthenticationLocalSettings.IsRunningScreeSaver);
                }
                using (var log = new LogTail())
                {
                    CompanionSetup.SwitchSession(SessionSwitchReason.SessionUnlock);
                    Assert.True(await log.WaitFor("[ScreenSaver][StopScreenSaverWatcher]"));
                }
            });
        }

        [Fact]
        public async Task SessionEnd_RegistersTheRestartAndClearsTheAuthenticatedDevice()
        {
            // Set before the service starts, so ending the session has a device to clear.
            AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo(Phone.DeviceId, "00:00:00:00:00:00", Phone.Mac, new byte[32]);
            await WithService(ValnoRiaConnectionType.Cdf, false, (port, storeApp) =>
            {
                using (var log = new LogTail())
                {
                    CompanionSetup.EndSession();

                    // The restart goes to kernel32's RegisterApplicationRestart, which is not here.
                    Assert.Contains("at (wrapper managed-to-native) Quavilor.SystemServices.ApplicationManagement.RegisterApplicationRestart", log.Text);
                    Assert.Null(AuthenticationLocalSettings.AuthenticatedDevice);
                }
                // The callback does its work synchronously.
                return Task.CompletedTask;
            });
        }
    }
}
