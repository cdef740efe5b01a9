using System;
using System.Threading.Tasks;
using ConnectionManagerService;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.Foundation.Collections;
using Xunit;

namespace Quavilor.Tests.Program
{
    /// <summary>
    /// StartService / StopService / UpdateUI of the two services, as MainWindow starts them.
    /// </summary>
    public class ServiceLifecycleTests
    {
        /// <summary>
        /// With an authenticated device, StartService starts FlowSessionManager, whose login check opens a
        /// notification session for it (no paired Bluetooth device here, so it stays unconnected); UpdateUI then
        /// sends NotificationDataUpdated with an empty argument. StopService stops it all, and UpdateUI is then silent.
        /// </summary>
        [Fact]
        public async Task ChildService_StartService_UpdateUI_StopService()
        {
            var connectionType = ValnoRiaSettings.ValnoRiaConnectionType;
            ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
            AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo("lifecycle-device", "127.0.0.1", "0A1B2C3D4E5F", new byte[32]);
            try
            {
                using (var storeApp = await StoreApp.ConnectAsync())
                {
                    Assert.False(FlowSessionManager.Instance.IsNotificationSessionStarted());

                    ChildService.Instance.StartService();
                    Assert.True(await PhoneSession.Until(() => FlowSessionManager.Instance.IsNotificationSessionStarted()));

                    // Once started, ChildService forwards the session infos of the device's session to the store app.
                    ValueSet infos = null;
                    Assert.True(await PhoneSession.Until(() =>
                    {
                        FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
                        return (infos = storeApp.WaitForCallback("NotificationSessionInfosUpdated", 200)) != null;
                    }));
                    Assert.Contains("0A1B2C3D4E5F", (string)StoreApp.Parameter(infos, 0));

                    ChildService.Instance.UpdateUI();
                    var updated = storeApp.WaitForCallback("NotificationDataUpdated");
                    Assert.NotNull(updated);
                    Assert.Equal(string.Empty, StoreApp.Parameter(updated, 0));

                    ChildService.Instance.StopService();
                    Assert.True(await PhoneSession.Until(() => !FlowSessionManager.Instance.IsNotificationSessionStarted()));

                    ChildService.Instance.UpdateUI();
                    Assert.Null(storeApp.WaitForCallback("NotificationDataUpdated", 300));
                }
            }
            finally
            {
                if (FlowSessionManager.Instance.IsNotificationSessionStarted()) ChildService.Instance.StopService();
                AuthenticationLocalSettings.AuthenticatedDevice = null;
                ValnoRiaSettings.ValnoRiaConnectionType = connectionType;
            }
        }

        /// <summary>
        /// StartService follows the AuthenticationStartedTicks data change (it records the screen saver state);
        /// StopService undoes that subscription.
        /// </summary>
        [Fact]
        public void CompanionDeviceService_StopService_UndoesStartService()
        {
            var service = CompanionDeviceService.CompanionDeviceService.Instance;
            try
            {
                service.StartService();
                AuthenticationLocalSettings.IsRunningScreeSaver = true;
                AuthenticationLocalSettings.AuthenticationStartedTicks = DateTime.Now.Ticks;
                Assert.False(AuthenticationLocalSettings.IsRunningScreeSaver);
            }
            finally
            {
                service.StopService();
            }

            AuthenticationLocalSettings.IsRunningScreeSaver = true;
            AuthenticationLocalSettings.AuthenticationStartedTicks = DateTime.Now.Ticks;
            Assert.True(AuthenticationLocalSettings.IsRunningScreeSaver);
            AuthenticationLocalSettings.IsRunningScreeSaver = false;
        }
    }
}
