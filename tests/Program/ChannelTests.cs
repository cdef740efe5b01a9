using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CompanionDeviceService;
using ConnectionManagerService;
using Quavilor.ApplicationModel.AppService;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Storage;
using Xunit;

namespace Quavilor.Tests.Program
{
    /// <summary>
    /// The channel to the store app, as MainWindow joins it: AppCommunication with ChildService and
    /// CompanionDeviceService registered, the store app played over the AppService stand-in.
    /// </summary>
    public class ChannelTests
    {
        [Fact]
        public async Task Request_ByName_ResultComesBackAsXml_AndCallbacksReachTheStoreApp()
        {
            // The session infos are static: they are set before connecting and reset to null in
            // finally, so other tests see none.
            AppServiceManager.SetNotificationSessionInfos(new List<NotificationSessionInfo> { new NotificationSessionInfo { Mac = "0A1B2C3D4E5F", IsConnected = true } });
            try
            {
                using (var storeApp = await StoreApp.ConnectAsync())
                {
                    Assert.Equal(AppServiceConnectionStatus.Success, storeApp.Channel.AppServiceStatus);

                    // A List<NotificationSessionInfo> is not a System type: it comes back as XML and is read back typed.
                    var infos = storeApp.Call<List<NotificationSessionInfo>>("GetNotificationSessionInfos");
                    Assert.Equal("0A1B2C3D4E5F", Assert.Single(infos).Mac);
                    Assert.True(infos[0].IsConnected);

                    // Callbacks of both services go through AppCommunication.CurrentChannel.RunMethod with their arguments.
                    ChildServiceCallback.CreateCallback().OnMainServerOpened("open", "127.0.0.1", 5000, 2);
                    var serverOpened = storeApp.WaitForCallback("OnMainServerOpened");
                    Assert.NotNull(serverOpened);
                    Assert.Equal("open", StoreApp.Parameter(serverOpened, 0));
                    Assert.Equal("127.0.0.1", StoreApp.Parameter(serverOpened, 1));
                    Assert.Equal(5000, StoreApp.Parameter(serverOpened, 2));
                    Assert.Equal(2, StoreApp.Parameter(serverOpened, 3));

                    CompanionDeviceServiceCallback.CreateCallback().OnSilentAuthenticationCompleted("{\"Result\":0}");
                    var authenticated = storeApp.WaitForCallback("OnSilentAuthenticationCompleted");
                    Assert.NotNull(authenticated);
                    Assert.Equal("{\"Result\":0}", StoreApp.Parameter(authenticated, 0));
                }
            }
            finally
            {
                AppServiceManager.SetNotificationSessionInfos(null);
            }
        }

        [Fact]
        public async Task UnknownMethodName_AnswersNull_AndTheChannelGoesOn()
        {
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                // An unknown name answers null instead of failing, and the same channel still
                // answers the next call.
                Assert.Null(storeApp.Call<string>("NoSuchMethod", "x"));

                Assert.True(storeApp.Call<bool>("IsAppServiceConnected"));
            }
        }

        [Fact]
        public async Task WithoutStoreApp_ConnectIsUnavailable_CallbackIsDropped_AndCommunicationFailedIsRaised()
        {
            // No app service is registered under this name here, so connecting finds the store app
            // unavailable.
            var channel = AppCommunication.CreateChannel(StoreApp.AppServiceName, Package.Current.Id.FamilyName);
            channel.AddCallbackInstance(ChildService.Instance);
            channel.AddCallbackInstance(CompanionDeviceService.CompanionDeviceService.Instance);
            int failures = 0;
            // The count uses Interlocked because the event may be raised on another thread.
            channel.CommunicationFailed += (sender, e) => Interlocked.Increment(ref failures);
            try
            {
                await channel.ConnectAppServiceAsync();
                Assert.Equal(AppServiceConnectionStatus.AppUnavailable, channel.AppServiceStatus);

                // A callback with no connection raises CommunicationFailed once, before the call
                // returns.
                CompanionDeviceServiceCallback.CreateCallback().OnSessionLocked();
                Assert.Equal(1, failures);
            }
            finally
            {
                // StopAppService runs in finally so the channel does not outlive the test.
                channel.StopAppService();
            }

            // Nothing was queued: a store app that connects later does not get the dropped callback.
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                Assert.Null(storeApp.WaitForCallback("OnSessionLocked", 300));
            }
        }

        [Fact]
        public async Task Connect_WithinOneSecondOfTheLast_IsSkipped()
        {
            int opened = 0;
            // The registration counts the connections opened. It is set back to null in finally
            // for the next test.
            AppServiceConnection.RegisterAppService(StoreApp.AppServiceName, Package.Current.Id.FamilyName, connection => Interlocked.Increment(ref opened));
            var channel = AppCommunication.CreateChannel(StoreApp.AppServiceName, Package.Current.Id.FamilyName);
            try
            {
                await channel.ConnectAppServiceAsync();
                // A second connect within one second of the first opens nothing and leaves the
                // status at Success.
                await channel.ConnectAppServiceAsync();
                Assert.Equal(1, opened);
                Assert.Equal(AppServiceConnectionStatus.Success, channel.AppServiceStatus);

                // 1100 ms is past the one-second window, so this connect opens a second
                // connection.
                await Task.Delay(1100);
                await channel.ConnectAppServiceAsync();
                Assert.Equal(2, opened);
            }
            finally
            {
                AppServiceConnection.RegisterAppService(StoreApp.AppServiceName, Package.Current.Id.FamilyName, null);
                channel.StopAppService();
            }
        }

        /// <summary>MainWindow reconnects 500 ms after ChannelClosed: the store app going away must raise it.</summary>
        [Fact]
        public async Task StoreAppClosingItsSide_RaisesChannelClosed()
        {
            AppServiceConnection storeSide = null;
            // Keeps the store side of the connection so the test can close it from that side.
            AppServiceConnection.RegisterAppService(StoreApp.AppServiceName, Package.Current.Id.FamilyName, connection => storeSide = connection);
            var channel = AppCommunication.CreateChannel(StoreApp.AppServiceName, Package.Current.Id.FamilyName);
            var closed = new TaskCompletionSource<bool>();
            channel.ChannelClosed += (sender, e) => closed.TrySetResult(true);
            try
            {
                await channel.ConnectAppServiceAsync();
                Assert.NotNull(storeSide);

                storeSide.Dispose();
                // Waits up to 5 seconds. Assert.Same fails if the delay finishes first.
                Assert.Same(closed.Task, await Task.WhenAny(closed.Task, Task.Delay(5000)));
            }
            finally
            {
                AppServiceConnection.RegisterAppService(StoreApp.AppServiceName, Package.Current.Id.FamilyName, null);
                channel.StopAppService();
            }
        }

        /// <summary>
        /// MainWindow follows ApplicationData.DataChanged and reads which setting changed from
        /// ValnoRiaSettings.DataChangedKey: SuspendingTicks stops the channel, LaunchTicks reconnects it; the ticks it
        /// compares (LaunchTicks &gt; SuspendingTicks to reconnect, &lt; to shut down) are stored before the signal.
        /// </summary>
        [Fact]
        public async Task SuspendingAndLaunchTicks_ThroughDataChanged_StopAndReconnectTheChannel()
        {
            // The ticks are persisted settings, so they are saved here and restored in finally.
            long launchTicks = AuthenticationLocalSettings.LaunchTicks, suspendingTicks = AuthenticationLocalSettings.SuspendingTicks;
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                var channel = storeApp.Channel;
                Task reconnect = Task.CompletedTask;
                bool? launchedAfterSuspend = null;
                TypedEventHandler<ApplicationData, object> handler = (sender, args) =>
                {
                    // As MainWindow.Current_DataChanged.
                    launchedAfterSuspend = AuthenticationLocalSettings.LaunchTicks > AuthenticationLocalSettings.SuspendingTicks;
                    if (ValnoRiaSettings.DataChangedKey == "LaunchTicks") reconnect = channel.ConnectAppServiceAsync();
                    if (ValnoRiaSettings.DataChangedKey == "SuspendingTicks") channel.StopAppService();
                };
                ApplicationData.Current.DataChanged += handler;
                try
                {
                    // The handler must run before the setter returns, since launchedAfterSuspend
                    // is checked with no wait. After StopAppService the status reads Unknown.
                    AuthenticationLocalSettings.SuspendingTicks = DateTime.Now.Ticks;
                    Assert.Equal(false, launchedAfterSuspend);
                    Assert.Equal(AppServiceConnectionStatus.Unknown, channel.AppServiceStatus);

                    // Waits past the one-second window in which a reconnect would be skipped, and
                    // makes LaunchTicks larger than SuspendingTicks.
                    await Task.Delay(1100);
                    AuthenticationLocalSettings.LaunchTicks = DateTime.Now.Ticks;
                    await reconnect;
                    Assert.Equal(true, launchedAfterSuspend);
                    Assert.Equal(AppServiceConnectionStatus.Success, channel.AppServiceStatus);
                    Assert.True(storeApp.Call<bool>("IsAppServiceConnected"));
                }
                finally
                {
                    ApplicationData.Current.DataChanged -= handler;
                    AuthenticationLocalSettings.LaunchTicks = launchTicks;
                    AuthenticationLocalSettings.SuspendingTicks = suspendingTicks;
                }
            }
        }

        /// <summary>
        /// The store app names a method and its arguments; MessageContainer puts them in a ValueSet (other than
        /// System types as XML) and, on the program's side, finds the registered object's public method of that
        /// name and turns the arguments back into its parameter types.
        /// </summary>
        [Fact]
        public void MessageContainer_RequestToValueSetAndBack_GivesTheMethodItsTypedParameters()
        {
            var shareIds = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
            var statusList = new List<int> { 3, 4 };
            // The List<Guid> travels as an XML string, while the bool stays a bool.
            var request = new MessageContainer("UpdateFileTransferStatus", shareIds, statusList, true).ToValueSet();
            Assert.IsType<string>(request["Parameter0"]);
            Assert.Equal(true, request["Parameter2"]);

            // The receiver is given the registered objects so it can find UpdateFileTransferStatus
            // and its parameter types.
            var received = new MessageContainer(request, new List<object> { ChildService.Instance, CompanionDeviceService.CompanionDeviceService.Instance });

            Assert.Equal("UpdateFileTransferStatus", received.MethodName);
            Assert.Equal(3, received.Parameters.Length);
            Assert.Equal(shareIds, Assert.IsType<List<Guid>>(received.Parameters[0]));
            Assert.Equal(statusList, Assert.IsType<List<int>>(received.Parameters[1]));
            Assert.Equal(true, received.Parameters[2]);
        }

        /// <summary>
        /// Dispatch is by name alone and takes the first public method of that name: for an overloaded name it must
        /// be the overload that IChildService / ICompanionDeviceService declare for the store app's call.
        /// </summary>
        [Theory]
        [InlineData("Reply", 7)]
        [InlineData("ConnectWiFiDirect", 2)]
        [InlineData("OpenUsb", 0)]
        public void OverloadedName_ReachesTheOverloadTheInterfaceDeclares(string methodName, int parameterCount)
        {
            // The arguments are strings only to fill the count. Dispatch goes by name, so the
            // count received shows which overload was taken.
            var arguments = new object[parameterCount];
            for (int i = 0; i < parameterCount; i++) arguments[i] = "a" + i;
            var request = new MessageContainer(methodName, arguments).ToValueSet();

            var received = new MessageContainer(request, new List<object> { ChildService.Instance, CompanionDeviceService.CompanionDeviceService.Instance });

            // A method without parameters may come back with Parameters null, which is read as 0.
            Assert.Equal(parameterCount, received.Parameters?.Length ?? 0);
        }
    }
}
