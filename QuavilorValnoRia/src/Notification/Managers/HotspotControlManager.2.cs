/*
 * Tracks a phone-provided mobile hotspot and this device's link to it. Start and Stop send on/off
 * JSON through FlowSessionManager, Connect joins the hotspot Wi-Fi through WifiConnectionManager
 * with retries, and SetStatus records what the phone reports. All of these share one instance's
 * status, last joined SSID and a failure reason that is cleared when read. Start sets two flags
 * that Connect reads later, so Start must run before Connect. After a join, network status changes
 * are watched so that a hotspot that has lost internet is stopped locally.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Network;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Messages;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.System;
using Windows.System.Threading;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using OperationalStatus = System.Net.NetworkInformation.OperationalStatus;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Authentication.Identity;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Created lazily by Instance on first access; every caller shares the fields below.
    /// </summary>
    public class HotspotControlManager
    {
        private static HotspotControlManager _instance;
        /// <summary>
        /// Limits SetStatus to one availability toast until Reset clears it.
        /// </summary>
        private bool _hotspotToastShowed;
        /// <summary>
        /// Set by Start when connect is false; Connect then returns after clearing the SSID,
        /// without joining.
        /// </summary>
        private bool _justEnableHotspot;
        /// <summary>
        /// Set by Start from !forceConnect; when true, Connect refuses an empty password.
        /// </summary>
        private bool _checkPassword;
        private HotspotStatus _hotspotStatus;
        private HotspotFailedReason _hotspotFailedReason;
        /// <summary>
        /// SSID of the last successful join, or empty. Stop disconnects it, and the connection
        /// check uses it as the profile name.
        /// </summary>
        private string _latestConnectedHotspotSsid = "";

        public static HotspotControlManager Instance
        {
            get { return _instance ?? (_instance = new HotspotControlManager()); }
        }

        public string LatestConnectedHotspotSsid
        {
            get { return _latestConnectedHotspotSsid; }
            set { _latestConnectedHotspotSsid = value; }
        }

        public HotspotStatus HotspotStatus
        {
            get { return _hotspotStatus; }
            set { _hotspotStatus = value; }
        }

        /// <summary>
        /// Reading returns the reason and resets it to None, so a failed Connect reads
        /// ConnectionFailed once and None afterwards. Connect writes the field directly, so its
        /// failures skip the setter's log line.
        /// </summary>
        public HotspotFailedReason HotspotFailedReason
        {
            get
            {
                var reason = _hotspotFailedReason;
                _hotspotFailedReason = HotspotFailedReason.None;
                return reason;
            }
            set
            {
                LogManager.Instance.Write("set", "HotspotFailedReason");
                _hotspotFailedReason = value;
            }
        }

        /// <summary>
        /// Also unsubscribes the network watcher, and clears the toast flag so a later SetStatus
        /// can toast again. The Start flags are left as they are.
        /// </summary>
        public void Reset()
        {
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged; 
            _hotspotToastShowed = false;
            _hotspotStatus = HotspotStatus.Disconnected;
            _hotspotFailedReason = HotspotFailedReason.None;
            _latestConnectedHotspotSsid = "";
        }

        /// <summary>
        /// Stop mobile hotspot when the session was closed.
        /// </summary>
        public async Task OnSessionClosed()
        {
            // Only a Connected hotspot is told to stop. Stop sets Stopping, and OnDisabled then
            // turns that into Disconnected.
            if (_hotspotStatus == HotspotStatus.Connected)
            {
                await Stop(true, false);
            }
            OnDisabled(false);
        }

        internal async void SetStatus(string hotspotStatus, string hotspotSupport)
        {
            LogManager.Instance.Write("Status : " + hotspotStatus + ", Support : " + hotspotSupport, "SetStatus");

            // Support arrives as text. Any value other than "false", including null, counts as
            // supported and sets Disconnected unless the status is Connected.
            if (hotspotSupport == "false")
            {
                if (_hotspotStatus == HotspotStatus.Connected)
                {
                    // Not awaited. With isSendToPhone false, Stop runs OnDisabled synchronously,
                    // which sets Disconnected before the next line sets Unsupported, so
                    // Unsupported is the final state.
                    Stop(false, true);
                }

                _hotspotStatus = HotspotStatus.Unsupported;
            }
            else if (_hotspotStatus != HotspotStatus.Connected)
            {
                _hotspotStatus = HotspotStatus.Disconnected;
            }

            // For example, support "true" while Connected gives no toast, and neither does a
            // second Disconnected report before Reset.
            if (hotspotSupport != "false" && !_hotspotToastShowed && _hotspotStatus == HotspotStatus.Disconnected)
            {
                _hotspotToastShowed = true;
                await ShowToast();

            }
        }

        /// <summary>
        /// The checks run in order, and the first failing one logs which popup is needed. True
        /// requires the warning to have been acknowledged, no Wi-Fi Direct link or attempt, and no
        /// existing internet.
        /// </summary>
        public async Task<bool> CheckHotspotAvailability()
        {
            if (NotificationLocalSettings.IsMobileHotspotWarningMessageChecked == false)
            {
                LogManager.Instance.Write("Need Warning Popup", "CheckHotspotAvailability");
                return false;
            }

            if (WiFiDirectConnector.Instance.IsConnected() || WiFiDirectConnector.Instance.IsWiFiDirectConnecting)
            {
                LogManager.Instance.Write("Need Wi-Fi Direct Popup", "CheckHotspotAvailability");
                return false;
            }

            if (InternetConnectivity.HasInternet())
            {
                LogManager.Instance.Write("Need Other Network Popup", "CheckHotspotAvailability");
                return false;
            }

            return true;
        }

        internal void OnDisabled(bool needUpdateNotificationInfo = true)
        {
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;

            // Unsupported survives a disable so a phone that cannot host is not shown as merely
            // disconnected.
            if (_hotspotStatus != HotspotStatus.Unsupported)
            {
                _hotspotStatus = HotspotStatus.Disconnected;
            }

            if (needUpdateNotificationInfo)
            {
                FlowSessionManager.Instance.UpdateNotificationSessionInfos();
            }
        }

        /// <summary>
        /// A warning launches the app URI tagged with the reason and sends no notification message.
        /// Otherwise the no-network message is sent at most once per call.
        /// </summary>
        public async Task ShowToast(bool warning = false, string reason = "")
        {
            var phoneName = AppServiceManager.GetPhoneName();

            if (warning)
            {
                var result = await Launcher.LaunchUriAsync(new Uri("sec-uap-valnoria:Hotspot?Tag=" + reason));
                LogManager.Instance.Write("LaunchUriAsyncForHotspotWaring : " + result);
                return;
            }

            // With no network now, the message goes out immediately; otherwise the network is
            // rechecked later.
            if (!IsNetworkAvailable())
            {
                await new NotiTransferMsgEx(new NotiTransferMsg(phoneName, warning, false, false, true)).Run();
                return;
            }

            ThreadPoolTimer secondTimer = null;
            // Checks at 3 s and, if the network is still up, again 5 s later. A network lost at 6
            // s is caught by the second check at 8 s.
            ThreadPoolTimer.CreateTimer(async t =>
            {
                if (!IsNetworkAvailable())
                {
                    await new NotiTransferMsgEx(new NotiTransferMsg(phoneName, warning, false, false, true)).Run();
                }
                else
                {
                    secondTimer = ThreadPoolTimer.CreateTimer(async t2 =>
                    {
                        if (!IsNetworkAvailable())
                        {
                            await new NotiTransferMsgEx(new NotiTransferMsg(phoneName, warning, false, false, true)).Run();
                        }
                    }, TimeSpan.FromSeconds(5));
                }
            }, TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// True as soon as one adapter is up, not loopback or tunnel, and has no "virtual" in its
        /// name or description and is not the loopback adapter.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            LogManager.Instance.Write();
            // A quick exit when the platform reports no network at all, before adapters are
            // enumerated.
            if (NetworkInterface.GetIsNetworkAvailable() == false)
            {
                LogManager.Instance.Write("Return FALSE");
                return false;
            }

            LogManager.Instance.Write("Checking Network Interfaces");
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var adapter in adapters)
            {
                LogManager.Instance.Write("Name: " + adapter.Name);
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                LogManager.Instance.Write("OperationalStatus: " + adapter.OperationalStatus);
                if (adapter.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    adapter.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    adapter.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                    continue;

                LogManager.Instance.Write("Return TRUE");
                return true;
            }

            LogManager.Instance.Write("Return FALSE");
            return false;
        }

        /// <summary>
        /// Does nothing while Wi-Fi Direct is connected, so status and flags stay unchanged.
        /// </summary>
        internal async Task Start(bool connect, bool forceConnect)
        {
            // Check WiFiDirect. if connected, do not allow further connection
            if (WiFiDirectConnector.Instance.IsConnected())
            {
                return;
            }

            // The phone always turns the hotspot on; with connect false, Connect returns without
            // joining. With forceConnect true, the password check in Connect is skipped.
            _justEnableHotspot = !connect;
            _checkPassword = !forceConnect;

            // True asks the phone to turn the hotspot on; the status becomes Starting until
            // Connect or SetStatus changes it.
            var message = FlowMessage.ToHotspotJsonString(true);
            _hotspotStatus = HotspotStatus.Starting;
            await FlowSessionManager.Instance.SendJsonString(message);
            FlowSessionManager.Instance.UpdateNotificationSessionInfos();
        }

        internal async Task Stop(bool isSendToPhone = true, bool needUpdateNotificationInfo = true)
        {
            // A repeat call while Stopping returns early, so the off message is not sent twice.
            if (_hotspotStatus == HotspotStatus.Stopping)
                return;

            if (isSendToPhone)
            {
                NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                var message = FlowMessage.ToHotspotJsonString(false);

                await FlowSessionManager.Instance.SendJsonString(message);
                _hotspotStatus = HotspotStatus.Stopping;
            }
            else
            {
                OnDisabled(false);
            }

            // Runs in both branches, even when the SSID is empty because nothing was joined.
            await WifiConnectionManager.Instance.Disconnect(_latestConnectedHotspotSsid);
            _latestConnectedHotspotSsid = "";
            if (needUpdateNotificationInfo)
            {
                FlowSessionManager.Instance.UpdateNotificationSessionInfos();
            }
        }

        public async Task Connect(string ssid, string mac, string pw)
        {
            // When the password is refused, the warning toast is not awaited and the status stays
            // Starting.
            if (_checkPassword)
            {
                if (string.IsNullOrEmpty(pw))
                {
                    ShowToast(warning: true, reason: "WarningNoPassword");
                    return;
                }

            }

            // Cleared first so that a failed or skipped join leaves no stale SSID.
            _latestConnectedHotspotSsid = "";
            if (_justEnableHotspot)
            {
                return;
            }

            // Up to three attempts, each followed by a 1 s delay, even after success. A join on
            // the second attempt leaves count at 1 after about 2 s.
            var count = 3;
            var isConnected = false;
            try
            {
                while (!isConnected && count > 0)
                {
                    isConnected = await WifiConnectionManager.Instance.Connect(ssid, mac, pw);
                    count--;
                    // 1 sec
                    await Task.Delay(1000);
                }

                if (isConnected)
                {
                    _latestConnectedHotspotSsid = ssid;
                }
                else
                {
                    _hotspotFailedReason = HotspotFailedReason.ConnectionFailed;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                _hotspotFailedReason = HotspotFailedReason.ConnectionFailed;
            }
            
            // Status becomes Connected only when an attempt succeeded; otherwise it becomes
            // Disconnected and the failure shows through HotspotFailedReason.
            _hotspotStatus = isConnected ? HotspotStatus.Connected : HotspotStatus.Disconnected;
            FlowSessionManager.Instance.UpdateNotificationSessionInfos();

            // 5 sec
            ThreadPoolTimer.CreateTimer(async t =>
            {
                if (CheckMobileHotspotConnection())
                {
                    NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                    NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
                }
            }, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Runs on each platform network change and ignores the result.
        /// </summary>
        private void OnNetworkStatusChanged(object sender)
        {
            CheckMobileHotspotConnection();
        }

        /// <summary>
        /// Returns false only when the status is Connected, the SSID is non-empty and that profile
        /// has no internet. In that case the unawaited Stop(false, true) unsubscribes the watcher,
        /// sets Disconnected, drops the Wi-Fi and refreshes the notification info.
        /// </summary>
        public bool CheckMobileHotspotConnection()
        {
            LogManager.Instance.Write();
            if (!InternetConnectivity.IsInternetConnectedFromProfileName(_latestConnectedHotspotSsid) &&
                _hotspotStatus == HotspotStatus.Connected &&
                !string.IsNullOrEmpty(_latestConnectedHotspotSsid))
            {
                LogManager.Instance.Write("Mobile hotspot is disconnected");
                Stop(false, true);
                return false;
            }
            
            return true;
        }
    }
}
