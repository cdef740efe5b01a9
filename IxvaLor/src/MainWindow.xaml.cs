/*
 * Runs the app's background work from a window that hides itself as soon as it initializes.
 * Initialization builds an app-service channel with the two service singletons as callbacks and
 * connects it when a ValnoRia process is running. It then starts analytics, both services,
 * clipboard monitoring and the settings and display listeners. The shared LaunchTicks and
 * SuspendingTicks settings decide what happens next. A launch newer than the last suspend allows
 * reconnection, while a newer suspend with no authenticated device closes USB and shuts the
 * application down. Display-off stops the channel and display-on tries to restore it.
 */
using CompanionDeviceService;
using ConnectionManagerService;
using Quavilor.ApplicationModel.AppService;
using Quavilor.Devices.Display;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Authentication.Identity;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Storage;

namespace IxvaLor
{
    public partial class MainWindow : Window
    {
        private const string IxvaLorAppServiceName = "quavilor.ixvalor";
        private const string ValnoRiaAppName = "ValnoRia";

        private AppCommunication appCommunication;

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override async void OnInitialized(EventArgs e)
        {
            LogManager.Instance.Write("In");

            try
            {
                this.HideWindow();
                base.OnInitialized(e);
                // Initialize runs its steps in order, so an exception from an early step is logged
                // here and every later step, such as the DataChanged subscription, is skipped.
                await this.Initialize();
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        private void HideWindow()
        {
            this.Hide();
        }

        private async Task Initialize()
        {
            // Both services are added as callback instances here, before the first connection
            // attempt and before either service is started.
            this.InitializeAppCommunication();
            await this.ConnectAppServiceAsyncIfValnoRiaRunning();

            ValnoRiaAnalytics.Initialize();

            // From this point, changes to the shared settings drive reconnects and shutdown
            // through Current_DataChanged.
            ApplicationData.Current.DataChanged += this.Current_DataChanged;

            ChildService.Instance.StartService();
            CompanionDeviceService.CompanionDeviceService.Instance.StartService();
            Clipboard.ClipboardManagerDesktop.RegisterClipboardChangedEventRequested();

            DisplayStateNotification.DisplayStateChanged += this.DisplayStateNotification_DisplayStateChanged;
        }

        private void InitializeAppCommunication()
        {
            this.appCommunication = AppCommunication.CreateChannel(IxvaLorAppServiceName, Package.Current.Id.FamilyName);
            this.appCommunication.AddCallbackInstance(ChildService.Instance);
            this.appCommunication.AddCallbackInstance(CompanionDeviceService.CompanionDeviceService.Instance);
            this.appCommunication.CommunicationFailed += this._appCommunication_CommunicationFailed;
            this.appCommunication.ChannelClosed += this._appCommunication_ChannelClosed;
        }

        private async void _appCommunication_CommunicationFailed(object sender, EventArgs e)
        {
            LogManager.Instance.Write("(+)");

            // Reconnects only when the last launch is newer than the last suspend. For example,
            // LaunchTicks 200 with SuspendingTicks 100 reconnects, while equal values or 100 with
            // 200 leave the channel down.
            if (AuthenticationLocalSettings.LaunchTicks > AuthenticationLocalSettings.SuspendingTicks)
            {
                await this.appCommunication?.ConnectAppServiceAsync();
            }
        }

        private async void _appCommunication_ChannelClosed(object sender, AppServiceClosedEventArgs e)
        {
            LogManager.Instance.Write("(+)");

            // The ticks are read after the 500 ms pause, so a suspend recorded during the wait
            // prevents the reconnect.
            await Task.Delay(500);

            if (AuthenticationLocalSettings.LaunchTicks > AuthenticationLocalSettings.SuspendingTicks)
            {
                await this.appCommunication?.ConnectAppServiceAsync();
            }
        }

        private async Task ConnectAppServiceAsyncIfValnoRiaRunning()
        {
            if (Processes.IsRunningProcess(ValnoRiaAppName))
            {
                await this.appCommunication?.ConnectAppServiceAsync();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            this.appCommunication?.StopAppService();
            // Unsubscribing here keeps a later display-on event from trying to reconnect through a
            // closing window.
            DisplayStateNotification.DisplayStateChanged -= this.DisplayStateNotification_DisplayStateChanged;

            base.OnClosing(e);
        }

        /// <summary>
        /// The key is read from ValnoRiaSettings, not from args. Only LaunchTicks and
        /// SuspendingTicks act, and any other key is ignored.
        /// </summary>
        private async void Current_DataChanged(ApplicationData sender, object args)
        {
            try
            {
                if (ValnoRiaSettings.DataChangedKey == "LaunchTicks")
                {
                    await this.ProcessLaunchTicks();
                    // Returning keeps a launch change from also reaching the suspend branch, so
                    // each event acts on at most one key.
                    return;
                }

                if (ValnoRiaSettings.DataChangedKey == "SuspendingTicks")
                {
                    this.ProcessSuspendingTicks();
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        private async Task ProcessLaunchTicks()
        {
            LogManager.Instance.Write("LaunchTicks");

            await this.appCommunication?.ConnectAppServiceAsync();
        }

        private void ProcessSuspendingTicks()
        {
            LogManager.Instance.Write("SuspendingTicks");

            // The steps run in a set order. Wi-Fi Direct is dropped only for the WiFi connection
            // type, then the channel is stopped, and USB is closed last and only when no device is
            // authenticated.
            this.DisconnectWiFiDirect();

            this.appCommunication?.StopAppService();

            this.CloseUsbAndShutdown();
        }

        private void DisconnectWiFiDirect()
        {
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
            {
                ChildService.Instance.DisconnectWiFiDirect();
            }
        }

        private void CloseUsbAndShutdown()
        {
            // A device restored from the startup argument keeps USB open and the process running
            // across a suspend.
            if (AuthenticationLocalSettings.AuthenticatedDevice == null)
            {
                CompanionDeviceService.CompanionDeviceService.Instance.CloseUsb();
                this.Shutdown();
            }
        }

        private void Shutdown()
        {
            // Launch ticks must be strictly older. With equal ticks the app neither shuts down
            // here nor reconnects in the other handlers.
            if (AuthenticationLocalSettings.LaunchTicks < AuthenticationLocalSettings.SuspendingTicks)
            {
                LogManager.Instance.Write("Shutdown");

                // Invoke runs the shutdown on the application dispatcher's thread, whichever
                // thread raised the settings change, and waits until it completes.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
        }

        private async void DisplayStateNotification_DisplayStateChanged(object sender, bool isDisplayOn)
        {
            LogManager.Instance.Write("isDisplayOn : " + isDisplayOn);

            if (isDisplayOn)
            {
                await this.RestartAppService();
            }
            else
            {
                this.appCommunication?.StopAppService();
            }
        }

        private async Task RestartAppService()
        {
            // All three conditions must hold: ValnoRia is running, the launch is newer than the
            // suspend, and the channel is not already connected. UpdateUI runs only after such a
            // reconnect attempt.
            if (Processes.IsRunningProcess(ValnoRiaAppName))
            {
                if (AuthenticationLocalSettings.LaunchTicks > AuthenticationLocalSettings.SuspendingTicks)
                {
                    if (this.appCommunication?.AppServiceStatus != AppServiceConnectionStatus.Success)
                    {
                        await this.appCommunication?.ConnectAppServiceAsync();
                        ChildService.Instance.UpdateUI();
                    }
                }
            }
        }
    }
}
