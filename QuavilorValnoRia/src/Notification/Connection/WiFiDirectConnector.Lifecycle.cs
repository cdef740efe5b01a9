/*
 * Manages a single Wi-Fi Direct connection to one device: ConnectAsync opens it by device id,
 * records the endpoint host names and raises Connected, while Deinitialize tears it down and
 * raises Disconnected. A failed attempt other than a cancellation schedules a one-shot retry timer
 * whose tick calls Retry, which either reconnects with the stored name and id or gives up through
 * Deinitialize. A drop reported by the device's ConnectionStatusChanged event or by
 * OnStatusChanged also leads to Deinitialize. The shared flags _isWiFiDirectConnecting,
 * _canceledForConnecting and _isWiFiDirectDeviceDisposing tie cancellation, retry and disposal
 * together across thread-pool tasks.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Test;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Connection
{
    public partial class WiFiDirectConnector
    {
        /// <summary>
        /// Backing field for Instance, created on the first read.
        /// </summary>
        private static WiFiDirectConnector _instance = null;
        private bool _isWiFiDirectConnecting = false;
        /// <summary>
        /// Set by CancelConnect; ConnectAsync and Retry check it, clear it and reset settings
        /// instead of continuing the attempt.
        /// </summary>
        private bool _canceledForConnecting = false;
        public static readonly string ServerPort = "50001";

        private ThreadPoolTimer _timeoutCheckingTimer;

        public static readonly int TimeoutCheckDelay = 20000;

        private ThreadPoolTimer _retryTimer = null;

        private DeviceWatcher _deviceWatcher;
        private WiFiDirectDevice _wifiDirectDevice;
        private WiFiDirectAdvertisementPublisher _wifiDirectAdvertisementPublisher;

        private bool _isPaired = false;

        private bool _isTimeoutTimerStopping = false;
        private bool _isWiFiDirectDeviceDisposing = false;

        /// <summary>
        /// Delay in milliseconds before a failed attempt is retried; the retry timer uses this
        /// value.
        /// </summary>
        public static readonly int RetryDelay = 1000;

        /// <summary>
        /// Counts Retry calls since the last reset; the second call ends the connection instead of
        /// reconnecting, so a failing connection gets one reconnect.
        /// </summary>
        private int _retryCount = 0;

        private string _localHostName = string.Empty;
        private string _remoteHostName = string.Empty;
        /// <summary>
        /// Holds the device id last passed to ConnectAsync, reused by Retry.
        /// </summary>
        private string _mac = string.Empty;
        private string _name = string.Empty;

        /// <summary>
        /// Exists only while ConnectAsync is waiting for the device, so CancelConnect has nothing
        /// to cancel outside that window.
        /// </summary>
        private CancellationTokenSource _connectCancellationTokenSource;

        public static WiFiDirectConnector Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WiFiDirectConnector();
                }
                return _instance;
            }
        }

        /// <summary>
        /// returns the host name of the local endpoint 
        /// </summary>
        public string LocalHostName
        {
            get
            {
                return _localHostName;
            }
        }

        /// <summary>
        /// returns the host name of the remote endpoint
        /// </summary>
        public string RemoteHostName
        {
            get
            {
                return _remoteHostName;
            }
        }

        public bool IsWiFiDirectConnecting
        {
            get
            {
                return _isWiFiDirectConnecting;
            }

            set
            {
                _isWiFiDirectConnecting = value;
            }
        }

        public bool CanceledForConnecting
        {
            get
            {
                return _canceledForConnecting;
            }

            set
            {
                _canceledForConnecting = value;
            }
        }

        public event EventHandler<string> Connected;
        public event EventHandler<WiFiDirectDisconnectReason> Disconnected;
        public event EventHandler<WiFiDirectStatus> StatusChanged;
        public event EventHandler<string> MacReceived;

        #region Events

        private void OnConnected(string localHostName)
        {
            // Raises Connected on a thread-pool task with a null sender, so the caller does not
            // wait for handlers.
            Task.Run(() =>
            {
                Connected?.Invoke(null, localHostName);
            });
        }

        /// <summary>
        /// Like OnConnected, raises Disconnected on the thread pool with a null sender.
        /// </summary>
        private void OnDisconnected(WiFiDirectDisconnectReason reason)
        {
            Task.Run(() =>
            {
                Disconnected?.Invoke(null, reason);
            });
        }

        public async void OnStatusChanged(WiFiDirectStatus status)
        {

            // Only a closed status while the device is still connected tears down; the
            // phone-originated reason also keeps Deinitialize from sending WidiStopMemberCommand.
            // StatusChanged is raised after that teardown has been awaited.
            if (IsConnected() && status == WiFiDirectStatus.ConnectionClosed)
            {
                await Deinitialize(WiFiDirectDisconnectReason.WiFiDirectStatusChangedFromPhone);
            }

            StatusChanged?.Invoke(null, status);
        }

        public void OnMacReceived(string mac)
        {
            Task.Run(() =>
            {
                MacReceived?.Invoke(null, mac);
            });
        }

        private async void OnConnectionStatusChanged(WiFiDirectDevice sender, object arg)
        {
            LogManager.Instance.Write($"Status : {sender.ConnectionStatus}");
            // A Disconnected status from the device runs the full teardown with reason
            // ConnectionStatusChanged.
            if (sender.ConnectionStatus == WiFiDirectConnectionStatus.Disconnected)
            {
                await Deinitialize(WiFiDirectDisconnectReason.ConnectionStatusChanged);
            }

        }

        #endregion

        #region Public Methods

        public async Task Deinitialize(WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write($"Reason : {reason}");
            LogManager.Instance.WriteMessage("===================================");

            // Canceling the attempt and stopping the retry timer first keep a pending attempt or
            // timer tick from reconnecting after the teardown.
            this.CancelConnect();
            await StopRetryTimer();

            // The device is closed on the thread pool and not awaited, so the steps below may run
            // before it is closed.
            Task.Run(async () =>
            {
                this.FinishWiFiDirectConnection();
            });

            // The stop command is skipped when the other side ended the connection (phone status
            // change or stop-owner command) or while the hotspot is connected.
            if (reason != WiFiDirectDisconnectReason.WiFiDirectStatusChangedFromPhone && reason != WiFiDirectDisconnectReason.WidiStopOwnerCommandReceived &&
                HotspotControlManager.Instance.HotspotStatus != HotspotStatus.Connected)
            {
                Task.Run(async () =>
                {
                    await WidiStopMemberCommand.Send();
                });
            }

            // State is reset before Disconnected is raised, so handlers see the cleared values.
            await ResetInternalSettings();
            OnDisconnected(reason);
            LogManager.Instance.WriteMessage("===================================");
        }

        /// <summary>
        /// Finishes the WiFi direct connection
        /// </summary>
        public void FinishWiFiDirectConnection()
        {
            LogManager.Instance.Write("");

            CloseWiFiDirectConnection();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears the retry count, local host name, connecting flag and the stored device name and
        /// id; the remote host name keeps its last value.
        /// </summary>
        private async Task ResetInternalSettings()
        {
            LogManager.Instance.Write("");
            _retryCount = 0;
            _localHostName = string.Empty;
            _isWiFiDirectConnecting = false;
            _mac = string.Empty;
            _name = string.Empty;
        }

        private async Task Retry()
        {
            LogManager.Instance.Write("");
            ValnoRiaTestLocalSettings.WiFiDirectRetryCount++;
            _retryCount++;

            // If no Wi-Fi Direct notification session is connected, there is nothing to reconnect
            // for, so the connection is torn down.
            if (!IsSessionConnected())
            {
                LogManager.Instance.Write("Canceled");
                await this.Deinitialize(WiFiDirectDisconnectReason.NotificationSessionDisconnected);
                return;
            }

            // WiFi Direct 연결중 File Transfer가 Cancel, Error 났을 경우에 
            if (_canceledForConnecting)
            {
                LogManager.Instance.Write("Already canceled file transfer");
                _canceledForConnecting = false;
                await ResetInternalSettings();
                return;
            }

            // With _retryCount incremented above, the first Retry reconnects (count 1) and the
            // second gives up (count 2).
            if (_retryCount >= 2)
            {
                await Deinitialize(WiFiDirectDisconnectReason.ConnectionFailed);
                return;
            }

            FileTransferTestLogger.Instance.AddTestLog("[WiFiDirectConnector][Retry]");

            // The old device is closed before reconnecting with the name and id stored by the
            // previous ConnectAsync call.
            FinishWiFiDirectConnection();
            await ConnectAsync(_name, _mac);
        }

        private bool IsSessionConnected()
        {
            LogManager.Instance.Write("");

            // True only if some session info has the Wi-Fi Direct connection type and is marked
            // connected; a null list counts as not connected.
            var infos = AppServiceManager.NotificationSessionInfos;
            if (infos != null && infos.FirstOrDefault(x => x.Type == (int)ConnectionType.WiFiDirect && x.IsConnected) != null)
                return true;

            return false;
        }

        public bool IsConnected()
        {
            // Reads false while CloseWiFiDirectConnection is disposing the device, even if its
            // status still says Connected.
            if (_wifiDirectDevice != null &&
                _wifiDirectDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected &&
                _isWiFiDirectDeviceDisposing == false)
            {
                return true;
            }

            return false;
        }

        private async Task StartRetryToPairTimer(int milliseconds)
        {
            // An existing timer is canceled first so it is replaced rather than left pending.
            await StopRetryTimer();

            LogManager.Instance.Write("");
            // One-shot timer that fires after RetryDelay (1000 ms) and calls
            // _retryToPairTimer_tick.
            _retryTimer = ThreadPoolTimer.CreateTimer(new TimerElapsedHandler(_retryToPairTimer_tick), TimeSpan.FromMilliseconds(RetryDelay));
        }

        private async Task StopRetryTimer()
        {
            // Cancels and drops the retry timer on the thread pool; exceptions are logged and
            // swallowed.
            await Task.Run(() =>
            {
                try
                {
                    if (_retryTimer != null)
                    {
                        LogManager.Instance.Write("");
                        _retryTimer.Cancel();
                        _retryTimer = null;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                }
            });
        }

        private async void _retryToPairTimer_tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write("");
            // The fired timer is cleared first so Retry starts with no timer pending.
            await StopRetryTimer();
            await Retry();
        }

        public async Task ConnectAsync(string deviceName, string deviceId)
        {
            await Task.Run(async () =>
            {
                // Set before the attempt; cleared once the device is obtained or the attempt
                // fails.
                _isWiFiDirectConnecting = true;

                LogManager.Instance.Write($"Connecting to {deviceName}... (ID : {deviceId})");

                // Stored so Retry can reconnect to the same device.
                _name = deviceName;
                _mac = deviceId;

                try
                {
                    // The connect attempt gives up after 30 s, or sooner when CancelConnect is
                    // called; either way it lands in the TaskCanceledException branch, which does
                    // not retry and ends the connection as failed after the 30 s limit.
                    _connectCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    _connectCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Connect with the device Id
                    _wifiDirectDevice = await WiFiDirectDevice.FromIdAsync(deviceId).AsTask(_connectCancellationTokenSource.Token);
                    // Subscribing lets a later Disconnected status from the device trigger
                    // Deinitialize.
                    _wifiDirectDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

                    var endpointPairs = _wifiDirectDevice.GetConnectionEndpointPairs();

                    // A cancel that arrives after FromIdAsync returned is handled here: the new
                    // device is closed and state reset, without raising Connected or retrying.
                    if (_canceledForConnecting)
                    {
                        LogManager.Instance.Write("Already canceled file transfer");
                        _canceledForConnecting = false;
                        CloseWiFiDirectConnection();
                        await ResetInternalSettings();
                        return;
                    }

                    _isWiFiDirectConnecting = false;

                    LogManager.Instance.Write("FromIdAsync Completed");

                    // Uses the first endpoint pair; the local host name is what Connected passes
                    // to handlers. A local host name whose last dot-separated part is "1" is
                    // logged as the PC being Group Owner.
                    _localHostName = endpointPairs[0].LocalHostName.ToString();
                    _remoteHostName = endpointPairs[0].RemoteHostName.ToString();

                    // Check if PC is a Group Owner or not
                    if (_localHostName.Split('.').Last() == "1")
                        LogManager.Instance.Write($" PC is a Group Owner");
                    else
                        LogManager.Instance.Write($"Phone is a Group Owner");

                    OnConnected(_localHostName);
                }
                catch (TaskCanceledException e)
                {
                    LogManager.Instance.Write("Task Canceled");
                    if (_wifiDirectDevice != null)
                        _wifiDirectDevice = null;

                    _isWiFiDirectConnecting = false;
                    if (!CheckCanceledForConnecting())
                    {
                        await Deinitialize(WiFiDirectDisconnectReason.ConnectionFailed);
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                    LogManager.Instance.Write(e.StackTrace);
                    if (_wifiDirectDevice != null)
                        _wifiDirectDevice = null;

                    _isWiFiDirectConnecting = false;

                    // Any other failure schedules a one-shot retry after RetryDelay instead of
                    // tearing down; Retry then decides whether to reconnect or give up. The timer
                    // start is not awaited.
                    StartRetryToPairTimer(RetryDelay);
                }
                finally
                {
                    // Runs on every exit path, including the early return above, so each attempt
                    // creates its own source.
                    if (_connectCancellationTokenSource != null)
                    {
                        _connectCancellationTokenSource.Dispose();
                        _connectCancellationTokenSource = null;
                    }
                }
            });
        }

        public void CancelConnect()
        {
            // The catch covers Cancel racing with the dispose in ConnectAsync's finally, where
            // CancellationTokenSource.Cancel throws ObjectDisposedException.
            try
            {
                // Marks the attempt as canceled, so its end is not taken for the 30 s limit.
                if (_connectCancellationTokenSource != null && !_connectCancellationTokenSource.IsCancellationRequested)
                {
                    LogManager.Instance.Write("Try Cancel");
                    _canceledForConnecting = true;
                    _connectCancellationTokenSource.Cancel();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Stops the device watcher, if one runs, and drops it.
        /// </summary>
        private void StopDeviceWatcher()
        {
            LogManager.Instance.Write("");
            if (null != _deviceWatcher)
            {
                _deviceWatcher.Stop();
                _deviceWatcher = null;
            }
        }

        /// <summary>
        /// Closes the Wi-Fi Direct device; IsConnected reads false while it is being disposed.
        /// </summary>
        private void CloseWiFiDirectConnection()
        {
            LogManager.Instance.Write("");
            if (null != _wifiDirectDevice)
            {
                // The flag makes IsConnected read false while the handler is removed and the
                // device disposed.
                _isWiFiDirectDeviceDisposing = true;
                try
                {
                    // Unsubscribing first keeps OnConnectionStatusChanged from starting another
                    // teardown for this device.
                    _wifiDirectDevice.ConnectionStatusChanged -= OnConnectionStatusChanged;
                    _wifiDirectDevice.Dispose();
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                }
                // The field is cleared even if Dispose threw.
                _wifiDirectDevice = null;
                _isWiFiDirectDeviceDisposing = false;
            }
        }

        #endregion
    }

}
