/*
 * Manages the PC side of a paired phone's mobile hotspot. It sends start and stop commands to the
 * phone through FlowSessionManager, joins the hotspot's Wi-Fi with retries, and watches network
 * changes so it can tear down locally when that link drops. One shared instance holds the status,
 * the last joined SSID and two flags; Start sets the flags and Connect reads them later, so Start
 * must run first. Stop, OnDisabled and Reset each unsubscribe the network handler that Connect
 * registers after a delay. It also asks the phone to show a toast when the PC has no other usable
 * network, retrying on timers.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Network;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Messages;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.System;
using Windows.System.Threading;
namespace Quavilor.ValnoRia.Notification.Managers
{
    public class HotspotControlManager
    {
        /// <summary>
        /// Interfaces with this exact description are skipped by IsNetworkAvailable, as are any
        /// whose name or description contains Virtual.
        /// </summary>
        private const string MicrosoftLoopbackAdapter = "Microsoft Loopback Adapter";
        private const string Virtual = "virtual";
        /// <summary>
        /// Support is compared as this exact string, so any other value, null included, counts as
        /// supported.
        /// </summary>
        private const string FalseString = "false";
        private const string WarningReasonNoPassword = "WarningNoPassword";
        private const string ValnoRiaHotspotProtocolPrefix = "sec-uap-valnoria:Hotspot";
        private const string ValnoRiaHotspotProtocolTagParameter = "Tag";
        /// <summary>
        /// The retry count starts at 1, which uses the 3 second delay; the one follow-up uses the 5
        /// second delay.
        /// </summary>
        private const int DefaultRetryShowToastCount = 1;
        /// <summary>
        /// TryConnect makes up to 3 attempts and waits ConnectDelay milliseconds after each one,
        /// success included, so even a first-try success costs one second.
        /// </summary>
        private const int ConnectRetryCount = 3;
        private const int ConnectDelay = 1000;
        private const double FirstRetryRequestShowToastDelay = 3.0;
        private const double SecondRetryRequestShowToastDelay = 5.0;

        /// <summary>
        /// Created lazily on first access with no locking.
        /// </summary>
        private static HotspotControlManager _instance;

        /// <summary>
        /// Limits the automatic toast from SetStatus to once until Reset clears it.
        /// </summary>
        private bool hotspotToastShowed = false;
        /// <summary>
        /// Set by Start when it is called with connect false; Connect then returns before joining
        /// any network.
        /// </summary>
        private bool justEnableHotspot = false;
        /// <summary>
        /// Set by Start unless forceConnect is true; it makes Connect reject an empty password.
        /// </summary>
        private bool checkPassword = false;
        private string latestConnectedHotspotSsid = "";

        HotspotStatus hotspotStatus = HotspotStatus.Disconnected;
        HotspotFailedReason hotspotFailedReason = HotspotFailedReason.None;

        public static HotspotControlManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new HotspotControlManager();
                }

                return _instance;
            }
        }

        public string LatestConnectedHotspotSsid
        {
            get
            {
                return latestConnectedHotspotSsid;
            }

            set
            {
                latestConnectedHotspotSsid = value;
            }
        }		

        /// <summary>
        /// An analytics event is logged only when the value actually changes, and
        /// LogHotspotIsEnabledOrNotEvent acts only on moves into or out of Connected.
        /// </summary>
        public HotspotStatus HotspotStatus
        {
            get
            {
                return hotspotStatus;
            }
            set
            {
                if (hotspotStatus != value)
                {
                    LogHotspotIsEnabledOrNotEvent(hotspotStatus, value);
                }
                hotspotStatus = value;
            }
        }
        
        /// <summary>
        /// Read-once: the getter returns the stored reason and resets it to None, so a second read
        /// returns None. Connect and Reset assign the field directly and skip the setter's log
        /// write.
        /// </summary>
        public HotspotFailedReason HotspotFailedReason
        {
            get
            {
                var reason = hotspotFailedReason;
                hotspotFailedReason = HotspotFailedReason.None;
                return reason;
            }
            set
            {
                LogManager.Instance.Write();
                hotspotFailedReason = value;
            }
        }

        /// <summary>
        /// Clears all session state, including the once-only toast flag. The status passes through
        /// the setter, so leaving Connected here logs a disabled event.
        /// </summary>
        public void Reset()
        {   
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            hotspotToastShowed = false;
            HotspotStatus = HotspotStatus.Disconnected;
            hotspotFailedReason = HotspotFailedReason.None;
            latestConnectedHotspotSsid = "";
        }

        /// <summary>
        /// Only a Connected hotspot sends a stop command, with no notification refresh. OnDisabled
        /// then sets Disconnected unless the status is Unsupported, again without refreshing.
        /// </summary>
        public async Task OnSessionClosed()
        {
            if(HotspotStatus == HotspotStatus.Connected)
            {
                await Stop(true, false);
            }

            OnDisabled(false);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. A support value of "false" tears down a
        /// local connection and marks Unsupported. Any other value resets the status to
        /// Disconnected, whatever it was before.
        /// </summary>
        internal async void SetStatus(string remoteHotspotStatus, string hotspotSupport)
        {
            LogManager.Instance.Write($"Status : {remoteHotspotStatus}, Support : {hotspotSupport}");
            if (hotspotSupport == FalseString)
            {
                if (HotspotStatus == HotspotStatus.Connected)
                {
                    Stop(false,true);
                }
                HotspotStatus = HotspotStatus.Unsupported;
            }
            else
            {
                HotspotStatus = HotspotStatus.Disconnected;
            }

            // The status was just set, so this is true only for a supported report that arrives
            // before any toast has been shown.
            if (NeedToShowToast(hotspotSupport))
            {
                // The flag is set before the await, so a second call arriving during the toast
                // request does not show another toast.
                this.hotspotToastShowed = true;
                await ShowToast();
            }
        }

        private bool NeedToShowToast(string hotspotSupport)
        {
            return hotspotSupport != FalseString && 
                !hotspotToastShowed && 
                HotspotStatus == HotspotStatus.Disconnected;
        }

        /// <summary>
        /// Returns true only when the warning was acknowledged, Wi-Fi Direct is neither connected
        /// nor connecting, and there is no internet. Each false result logs which popup the caller
        /// needs.
        /// </summary>
        public async Task<bool> CheckHotspotAvailability()
        {
            if (!NotificationLocalSettings.IsMobileHotspotWarningMessageChecked)
            {
                LogManager.Instance.Write("Need Warning Popup");
                return false;
            }

            if (WiFiDirectConnector.Instance.IsConnected() || WiFiDirectConnector.Instance.IsWiFiDirectConnecting)
            {
                LogManager.Instance.Write("Need Wi-Fi Direct Popup");
                return false;
            }

            if (InternetConnectivity.HasInternet())
            {
                LogManager.Instance.Write("Need Other Network Popup");
                return false;
            }

            return true;
        }

        internal void OnDisabled(bool needUpdateNotificationInfo = true)
        {   
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            if (HotspotStatus != HotspotStatus.Unsupported)
            {
                HotspotStatus = HotspotStatus.Disconnected;
            }

            if (needUpdateNotificationInfo)
            {
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }

        /// <summary>
        /// A warning opens the app's protocol URI and makes no phone request. Otherwise the phone
        /// is asked at once if the PC lacks a usable network; if not, the request is retried on
        /// timers.
        /// </summary>
        public async Task ShowToast(bool warning = false, string reason = "")
        {
            if(warning)
            {
                await LaunchUriAsyncForHotspotWarning(reason);
                return;
            }

            if (await TryRequestShowToast())
            {
                return;
            }
		
            await RetryRequestShowToast();
        }

        private async Task LaunchUriAsyncForHotspotWarning(string reason)
        {
            // With reason WarningNoPassword the URI is
            // sec-uap-valnoria:Hotspot?Tag=WarningNoPassword.
            var task = await Launcher.LaunchUriAsync(new Uri("sec-uap-valnoria:Hotspot?Tag=" + reason));
            LogManager.Instance.Write(string.Format("success : {0}", task));
        }
       
        /// <summary>
        /// Returns true only when it actually sent the request, which happens only when
        /// IsNetworkAvailable reports false.
        /// </summary>
        private async Task<bool> TryRequestShowToast()
        {
            if (!IsNetworkAvailable())
            {
                await RequestShowToast();
                return true;                
            }

            return false;
        }
		
        private async Task RequestShowToast()
        {
            // Only the last boolean flag is set. Its meaning is defined by NotiTransferMsg.
            var cmdRequestShowToast = new NotiTransferMsgEx(
                            new NotiTransferMsg(RFCommSession.DeviceName,
                            false,
                            false,
                            false,
                            true));

            await cmdRequestShowToast.Run();
        }

        /// <summary>
        /// Trace: count 1 fires after 3 seconds. If a network is still available, it schedules
        /// count 2, which fires 5 seconds later and then stops. At most two retries run, about 8
        /// seconds after the first try.
        /// </summary>
        private async Task RetryRequestShowToast(int count = DefaultRetryShowToastCount)
        {
            var delay = count == 1 ? FirstRetryRequestShowToastDelay : SecondRetryRequestShowToastDelay;
            ThreadPoolTimer.CreateTimer(async (t) =>
            {
                
                if (await TryRequestShowToast())
                {
                    return;
                }

                if (count > 1)
                {
                    return;
                }
                await RetryRequestShowToast(++count);
            }, TimeSpan.FromSeconds(delay));    
        }

        /// <summary>
        /// Returns true at the first interface that is Up, is neither loopback nor tunnel, and is
        /// not virtual or the loopback adapter. If every interface is filtered out, or none exist,
        /// it returns false.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            LogManager.Instance.Write();
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                LogManager.Instance.Write("There is no available network");
                return false;
            }

            LogManager.Instance.Write("Checking Network Interfaces...");
            foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
            {
                LogManager.Instance.Write($"Name: {intf.Name}");
                
                if (IsNetworkUnavailableForStandardReason(intf))
                {
                    continue;
                }

                LogManager.Instance.Write($"OperationalStatus: {intf.OperationalStatus}");
                
                if(IsVirtualCard(intf) || IsLoopbackAdapter(intf.Description))
                {
                    continue;
                }

                LogManager.Instance.Write("Network Available");
                return true;
            }

            LogManager.Instance.Write("Network Unavailable");
            return false;
        }

        private bool IsNetworkUnavailableForStandardReason(NetworkInterface networkInterface)
        {
            return networkInterface.OperationalStatus != OperationalStatus.Up || 
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback || 
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
        }

        private bool IsVirtualCard(NetworkInterface networkInterface)
        {
            // A case-insensitive substring match, so "Hyper-V Virtual Ethernet Adapter" counts as
            // virtual.
            return networkInterface.Description.IndexOf(Virtual, StringComparison.OrdinalIgnoreCase) >= 0 || networkInterface.Name.IndexOf(Virtual, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsLoopbackAdapter(string description)
        {
            return description.Equals(MicrosoftLoopbackAdapter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing while Wi-Fi Direct is connected. The status becomes Starting before the
        /// command is sent, so the notification refresh that follows reflects it.
        /// </summary>
        internal async Task Start(bool connect, bool forceConnect)
        {
            if (WiFiDirectConnector.Instance.IsConnected())
            {
                return;
            }

            justEnableHotspot = !connect;
            checkPassword = !forceConnect;
            var cmd = FlowMessage.ToHotspotJsonString(connect);
            HotspotStatus = HotspotStatus.Starting;

            await FlowSessionManager.Instance.SendJsonString(cmd);
            FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
        }

        /// <summary>
        /// A call made while Stopping returns at once. The phone path unsubscribes, sends stop and
        /// marks Stopping; the local path only runs OnDisabled. Both paths leave the last SSID and
        /// clear it.
        /// </summary>
        internal async Task Stop(bool isSendToPhone = true, bool needUpdateNotificationInfo = true)
        {   
            if(HotspotStatus == HotspotStatus.Stopping)
            {
                return;
            }

            if (isSendToPhone)
            {
                NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                var cmd = FlowMessage.ToHotspotJsonString();
                await FlowSessionManager.Instance.SendJsonString(cmd);
                HotspotStatus = HotspotStatus.Stopping;
            }
            else
            {
                OnDisabled(false);
            }

            await WifiConnectionManager.Instance.Disconnect(latestConnectedHotspotSsid);
            latestConnectedHotspotSsid = "";

            if (needUpdateNotificationInfo)
            {
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
            }
        }

        /// <summary>
        /// The password check runs before the enable-only check, so an empty password shows the
        /// warning even when Start asked only to enable. Clearing the SSID first means a failed
        /// join leaves none recorded. Exceptions are logged and swallowed, and the status stays as
        /// it was.
        /// </summary>
        public async Task Connect(string ssid, string mac, string pw)
        {
            if (checkPassword && string.IsNullOrEmpty(pw))
            {
                ShowToast(true, WarningReasonNoPassword);
                return;
            }
            latestConnectedHotspotSsid = "";
            
            if (justEnableHotspot)
            {
                return;
            }

            try
            {
                // On failure the reason is stored without logging, and it can be read once through
                // HotspotFailedReason.
                if (!(await TryConnect(ssid, mac, pw)))
                {
                    hotspotFailedReason = HotspotFailedReason.ConnectionFailed;
                    FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
                    return;
                }
                latestConnectedHotspotSsid = ssid;
                HotspotStatus = HotspotStatus.Connected;
                FlowSessionManager.Instance.UpdateNotificationSessionInfos(true);
                // Registered only after a successful join and after the status is Connected, which
                // IsMobileHotspotConnected requires.
                RegisterNetworkStatusChanged();
            }
            catch(Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");   
            }
        }

		private async Task<bool> TryConnect(string ssid, string mac, string pw)
        {
            // Trace: a failure, a failure and then a success makes three calls and waits 3 seconds
            // in total. Three failures return false.
            int count = ConnectRetryCount;
            bool isConnected = false;

            while (!isConnected && count > 0)
            {
                isConnected = await WifiConnectionManager.Instance.Connect(ssid, mac, pw);
                count--;
                await Task.Delay(ConnectDelay);
            }

            return isConnected;
        }

        private void RegisterNetworkStatusChanged()
        {
            // The 5 second wait lets the new link settle before the first check. If the link is
            // already down by then, Stop runs and no handler is added.
            var TimerPeriod = TimeSpan.FromSeconds(5);
            ThreadPoolTimer DelayTimer = ThreadPoolTimer.CreateTimer(async (t) =>
            {
                if (StopIfDisconnected()) return;
                //To prevent from being registered multiple times
                NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
            }, TimerPeriod);
        }

        private void OnNetworkStatusChanged(object sender)
        {
            StopIfDisconnected();
        }

        /// <summary>
        /// Stop(false, true) tears down locally only, with no command to the phone, and refreshes
        /// the notification info.
        /// </summary>
        private bool StopIfDisconnected()
        {
            if (!IsMobileHotspotConnected())
            {
                Stop(false,true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports disconnected only when the status is Connected, an SSID is recorded, and that
        /// profile has no internet. In every other case it returns true, including when nothing was
        /// joined.
        /// </summary>
        private bool IsMobileHotspotConnected()
        {
            LogManager.Instance.Write();
            if (!InternetConnectivity.IsInternetConnectedFromProfileName(latestConnectedHotspotSsid) &&
                HotspotStatus == HotspotStatus.Connected && !string.IsNullOrEmpty(latestConnectedHotspotSsid))
            {
                LogManager.Instance.Write("Mobile hotspot is disconnected");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entering Connected logs an enabled event and leaving Connected logs a disabled event,
        /// each tagged with the authenticated device type as an int. Every other transition is
        /// ignored.
        /// </summary>
        private void LogHotspotIsEnabledOrNotEvent(HotspotStatus oldStatus, HotspotStatus newStatus)
        {
            if(newStatus == HotspotStatus.Connected)
            {
                ValnoRiaAnalytics.Log(
                    new HotspotEnabledEventLog().AddConnectionType(
                        (int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
                return;
            }

            if (oldStatus == HotspotStatus.Connected)
            {
                ValnoRiaAnalytics.Log(
                    new HotspotDisabledEventLog().AddConnectionType(
                        (int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
                return;
            }
        }
    }
}
