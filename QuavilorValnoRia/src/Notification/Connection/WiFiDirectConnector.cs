/*
 * Runs the PC side of a Wi-Fi Direct connection to a phone. Initialize claims the connecting
 * state, starts a timeout and asks the phone to start. StartWiFiDirectConnection takes the phone's
 * MAC address and starts a device watcher. When the watcher reports a matching device,
 * ConnectAsync pairs with it and raises Connected with the local host name. Failures unpair the
 * device and retry on a one-shot timer, up to a limit. The timeout timer, the retry timer and the
 * _canceledForConnecting flag are shared across these thread-pool callbacks, and the timeout path
 * tears everything down through Deinitialize.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Test;
using System;
using System.Linq;
using System.Runtime.InteropServices;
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
        /// Delay in milliseconds before a failed ConnectAsync is retried through the retry timer.
        /// </summary>
        private readonly int RetryConnectDelay = 100;
        /// <summary>
        /// RetryConnect gives up with ConnectionFailed once _retryCount reaches this value.
        /// </summary>
        private readonly int MaxRetryConnectCount = 10;
        /// <summary>
        /// Extra device property the watcher is asked to return with each found association
        /// endpoint.
        /// </summary>
        private readonly string wiFiDirectInformationElements = "System.Devices.WiFiDirect.InformationElements";

        // Avoid connecting multiple times.
        private static readonly object _lock = new object();

        // Waiting for Wi-Fi Direct to connect to the remote device.
        private string _remoteDeviceMacAddress;

        // Remote Device Information.
        private DeviceInformation _currentDeviceInformation;

        /// <summary>
        /// Returns false, with nothing started, when a first call finds a connection already in
        /// progress or up. A retry call (isRetry true) skips the lock and the state check. Either
        /// way it starts the timeout, clears the cancel flag and sends the start command.
        /// </summary>
        internal async Task<bool> Initialize(bool isRetry = false)
        {
            LogManager.Instance.Write();
            if (!isRetry)
            {
                // The lock is static, so the check of the connecting state and its setting happen
                // as one step for every instance.
                lock (_lock)
                {
                    if (!IsConnectingOrConnected())
                    {
                        _canceledForConnecting = false;
                        _isWiFiDirectConnecting = true;
                    }
                    else
                    {
                        LogManager.Instance.Write("Wi-Fi Direct is connecting or connected now.");
                        return false;
                    }
                }
            }

            // The timeout timer is stopped when the remote device address is received from the phone.
            StartTimeoutCheckingTimer(TimeoutCheckDelay);
            _canceledForConnecting = false;
            await WidiStartMemberCommand.Send();

            return true;
        }

        /// <summary>
        /// Raises Connected on the thread pool with a null sender and does not wait, so the caller
        /// never blocks on the handlers.
        /// </summary>
        private void TriggerWiFiDirectConnected(string localHostName)
        {
            var task = Task.Run(() =>
            {
                Connected?.Invoke(null, localHostName);
            });
        }

        private void TriggerWiFiDirectDisconnected(WiFiDirectDisconnectReason reason)
        {
            var task = Task.Run(() =>
            {
                Disconnected?.Invoke(null, reason);
            });
        }

        /// <summary>
        /// A ConnectionClosed status tears the connection down only while it is connected.
        /// StatusChanged is raised for every status, after any teardown.
        /// </summary>
        public async void TriggerWiFiDirectStatusChanged(WiFiDirectStatus status)
        {
            if (IsConnected() && WiFiDirectStatus.ConnectionClosed == status)
            {
                await Deinitialize(WiFiDirectDisconnectReason.WiFiDirectStatusChangedFromPhone);
            }
            StatusChanged?.Invoke(null, status);
        }

        /// <summary>
        /// Called with the address sent by the phone. The timeout from Initialize is stopped first,
        /// and StartDeviceWatcher arms a new one. An empty address stops the timer and starts
        /// nothing more.
        /// </summary>
        internal async void StartWiFiDirectConnection(string remoteDeviceMacAddress)
        {
            LogManager.Instance.Write();

            StopTimeoutCheckingTimer();
            // A cancel that came while waiting for the phone ends the attempt here; the check also
            // clears the flag and resets internal settings.
            if (CheckCanceledForConnecting())
            {
                return;
            }

            if (!String.IsNullOrEmpty(remoteDeviceMacAddress))
            {
                _remoteDeviceMacAddress = remoteDeviceMacAddress;
                StartDeviceWatcher();
            }
        }

        /// <summary>
        /// Watches Wi-Fi Direct association endpoints. The timeout started at the end bounds how
        /// long the search may run before Deinitialize with InitializationFailed.
        /// </summary>
        private async Task StartDeviceWatcher()
        {
            LogManager.Instance.Write();
            // DeviceWatcher
            string selector = WiFiDirectDevice.GetDeviceSelector(WiFiDirectDeviceSelectorType.AssociationEndpoint);
            _deviceWatcher = DeviceInformation.CreateWatcher(selector, new string[] { wiFiDirectInformationElements });
            _deviceWatcher.Added += _deviceWatcher_Added;
            _deviceWatcher.Updated += _deviceWatcher_Updated;
            _deviceWatcher.Removed += _deviceWatcher_Removed;
            _deviceWatcher.Stopped += _deviceWatcher_Stopped;
            _deviceWatcher.EnumerationCompleted += _deviceWatcher_EnumerationCompleted;
            _deviceWatcher.Start();

            StartTimeoutCheckingTimer(TimeoutCheckDelay);
        }

        /// <summary>
        /// Matches by substring: the device Id is lowered before the test but the stored address is
        /// not, so a match needs the address in lower case.
        /// </summary>
        private async void _deviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            Foundation.Diagnostics.LogManager.Instance.Write("Target : " + _remoteDeviceMacAddress + ", ID : " + args.Id + ", Name : " + args.Name);
            await Task.Run(async () =>
            {
                // Clearing the target address before connecting means a later Added event for the
                // same device cannot start a second connection.
                if (!String.IsNullOrEmpty(_remoteDeviceMacAddress) && args.Id.ToLower().Contains(_remoteDeviceMacAddress))
                {
                    await StopTimeoutCheckingTimer();
                    _remoteDeviceMacAddress = String.Empty;
                    StopDeviceWatcher();
                    await ConnectAsync(args);
                }
            });
        }

        private void _deviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            Foundation.Diagnostics.LogManager.Instance.Write("ID : " + args.Id);
        }

        private void _deviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            Foundation.Diagnostics.LogManager.Instance.Write();
        }

        /// <summary>
        /// While a timeout timer is still set, a stopped watcher is started again. Together with
        /// EnumerationCompleted stopping it, the watcher keeps rescanning until a match or the
        /// timeout clears the timer.
        /// </summary>
        private void _deviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            Foundation.Diagnostics.LogManager.Instance.Write();
            if (null != _deviceWatcher && _timeoutCheckingTimer != null)
            {
                _deviceWatcher.Start();
            }
        }

        /// <summary>
        /// Stopping after each full enumeration lets the Stopped handler restart the scan.
        /// </summary>
        private async void _deviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            Foundation.Diagnostics.LogManager.Instance.Write();
            try
            {
                if (null != _deviceWatcher)
                {
                    _deviceWatcher.Stop();
                }
            }
            catch (Exception ex)
            {
                Foundation.Diagnostics.LogManager.Instance.Write("Exception : " + ex.ToString());
            }
        }

        /// <summary>
        /// Saves the device in _currentDeviceInformation, which RetryConnect and the unpair calls
        /// use later. The CancellationTokenSource cancels FromIdAsync on its own after 30 s, and
        /// the finally block disposes it and sets it to null on every path.
        /// </summary>
        private async Task ConnectAsync(DeviceInformation deviceInformation)
        {
            await Task.Run(async () =>
            {
                try
                {
                    _currentDeviceInformation = deviceInformation;

                    LogManager.Instance.Write("Connecting to " + _currentDeviceInformation.Name + "... (ID : " + _currentDeviceInformation.Id + ")");

                    FileTransferTestLogger.Instance.AddTestLog("Connecting to " + _currentDeviceInformation.Name + "...");

                    WiFiDirectConnectionParameters connectionParameters = new WiFiDirectConnectionParameters();
                    connectionParameters.PreferredPairingProcedure = WiFiDirectPairingProcedure.GroupOwnerNegotiation;
                    _connectCancellationTokenSource = new CancellationTokenSource((TimeSpan.FromSeconds(30)));
                    CancellationToken cancellationToken = _connectCancellationTokenSource.Token;
                    cancellationToken.ThrowIfCancellationRequested();

                    _wifiDirectDevice = await WiFiDirectDevice.FromIdAsync(_currentDeviceInformation.Id, connectionParameters).AsTask(_connectCancellationTokenSource.Token);

                    _wifiDirectDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

                    var endpointPairs = _wifiDirectDevice.GetConnectionEndpointPairs();

                    // A cancel that arrives while FromIdAsync runs is checked only after the
                    // device is opened, so the new connection is closed here instead of being
                    // reported.
                    if (CheckCanceledForConnecting())
                    {
                        CloseWiFiDirectConnection();
                        return;
                    }

                    _isWiFiDirectConnecting = false;
                    LogManager.Instance.Write("FromIdAsync Completed");
                    FileTransferTestLogger.Instance.AddTestLog("FromIdAsync Completed");
                    // Only the first endpoint pair is used. An empty list throws here and takes
                    // the general failure path, which retries.
                    _localHostName = endpointPairs[0].LocalHostName.ToString();
                    _remoteHostName = endpointPairs[0].RemoteHostName.ToString();
                    if(_localHostName.Split('.').LastOrDefault()=="1")
                    {
                        LogManager.Instance.Write("PC is a Group Owner");
                    }
                    else
                    {
                        LogManager.Instance.Write("Phone is a Group Owner");
                    }
                    LogManager.Instance.Write("localHostName: " + _localHostName + ", remoteHostName: " + _remoteHostName);
                    TriggerWiFiDirectConnected(_localHostName);
                }
                catch(TaskCanceledException ex)
                {
                    // A cancellation, from the 30 s limit or from CancelConnect, unpairs but
                    // schedules no retry, so the attempt ends here. The 30 s limit also ends the
                    // connection as failed; a cancel is ended by the CancelConnect caller.
                    LogManager.Instance.Write("Task Canceled");
                    if (null != _wifiDirectDevice)
                    {
                        _wifiDirectDevice = null;
                    }
                    _isWiFiDirectConnecting = false;
                    await UnpairWiFiDirectDevice(_currentDeviceInformation);
                    // Checking the flag also consumes it. The ConnectionFailed teardown runs only
                    // when the cancellation came from the 30 s limit.
                    if (!CheckCanceledForConnecting())
                    {
                        await Deinitialize(WiFiDirectDisconnectReason.ConnectionFailed);
                    }
                }
                catch(Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    if (null != _wifiDirectDevice)
                    {
                        _wifiDirectDevice = null;
                    }
                    _isWiFiDirectConnecting = false;
                    await UnpairWiFiDirectDevice(_currentDeviceInformation);

                    await StartRetryConnectTimer(RetryConnectDelay);
                }
                finally
                {
                    if(_connectCancellationTokenSource!=null)
                    {
                        _connectCancellationTokenSource.Dispose();
                        _connectCancellationTokenSource = null;
                    }
                }
            });
        }

        /// <summary>
        /// Returns true when the device ends up unpaired, whether by this call or because it
        /// already was. A null device, any other status or an exception returns false.
        /// </summary>
        public async Task<bool> UnpairWiFiDirectDevice(DeviceInformation deviceInformation)
        {
            bool unpairDevice = false;
            try
            {
                if (null != deviceInformation)
                {
                    DeviceUnpairingResult result = await deviceInformation.Pairing.UnpairAsync();
                    LogManager.Instance.Write(String.Format("Status: {0}", result.Status));
                    switch (result.Status)
                    {
                        case DeviceUnpairingResultStatus.Unpaired:
                        case DeviceUnpairingResultStatus.AlreadyUnpaired:
                            unpairDevice = true;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
                LogManager.Instance.Write(ex.Message);
            }

            return unpairDevice;
        }

        /// <summary>
        /// Both counters grow before any check, so calls that give up also count. The session check
        /// comes first and ends the connection even if a cancel is pending. If _retryCount starts
        /// at 0, the tenth call reaches 10 and gives up, so at most nine reconnects run.
        /// </summary>
        private async Task RetryConnect()
        {
            LogManager.Instance.Write();
            ValnoRiaTestLocalSettings.WiFiDirectRetryCount++;
            _retryCount++;

            if (!IsSessionConnected())
            {
                LogManager.Instance.Write("Canceled");
                await Deinitialize(WiFiDirectDisconnectReason.NotificationSessionDisconnected);
                return;
            }
            if (CheckCanceledForConnecting())
            {
                return;
            }

            // Max try number for auto-reconnecting.
            if (_retryCount >= MaxRetryConnectCount)
            {
                await Deinitialize(WiFiDirectDisconnectReason.ConnectionFailed);
                return;
            }

            FileTransferTestLogger.Instance.AddTestLog("[WiFiDirectConnector][Retry]");

            FinishWiFiDirectConnection();

            await ConnectAsync(_currentDeviceInformation);
        }

        /// <summary>
        /// Returns false only when the connector is neither connected nor connecting.
        /// </summary>
        public bool IsConnectingOrConnected()
        {
            if (!IsConnected() && !IsWiFiDirectConnecting)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports a pending cancel once: the flag is cleared and settings are reset, so a second
        /// call returns false.
        /// </summary>
        private bool CheckCanceledForConnecting()
        {
            if (_canceledForConnecting)
            {
                _canceledForConnecting = false;
                LogManager.Instance.Write("The connection has already been canceled during connecting Wi-Fi Direct.");

                ResetInternalSettings();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stopping first keeps a single one-shot timeout armed; a second start replaces the first.
        /// </summary>
        private async Task StartTimeoutCheckingTimer(int milliseconds)
        {
            await StopTimeoutCheckingTimer();

            LogManager.Instance.Write();
            _timeoutCheckingTimer = ThreadPoolTimer.CreateTimer(_timeoutCheckingTimer_Tick, TimeSpan.FromMilliseconds(milliseconds));
        }

        private async Task StopTimeoutCheckingTimer()
        {
            // While this is true, a tick that races with the stop skips the teardown.
            _isTimeoutTimerStopping = true;

            await Task.Run(() =>
            {
                try
                {
                    if (null != _timeoutCheckingTimer)
                    {
                        LogManager.Instance.Write();
                        _timeoutCheckingTimer.Cancel();
                        _timeoutCheckingTimer = null;
                    }
                }
                catch(Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                }

            });

            _isTimeoutTimerStopping = false;
        }

        /// <summary>
        /// Fires when the phone's address or the matching device did not arrive in time. Stopping
        /// the timer clears the field, which also keeps the Stopped handler from restarting the
        /// watcher.
        /// </summary>
        private async void _timeoutCheckingTimer_Tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write("Time Out");
            if (!_isTimeoutTimerStopping)
            {
                StopTimeoutCheckingTimer();
                await Deinitialize(WiFiDirectDisconnectReason.InitializationFailed);
            }
        }

        /// <summary>
        /// One-shot: each failed attempt schedules exactly one RetryConnect, replacing any retry
        /// still pending.
        /// </summary>
        private async Task StartRetryConnectTimer(int milliseconds)
        {
            await StopRetryConnectTimer();

            LogManager.Instance.Write();
            _retryTimer = ThreadPoolTimer.CreateTimer(_retryConnectTimer_tick, TimeSpan.FromMilliseconds(milliseconds));
        }

        private async Task StopRetryConnectTimer()
        {
            await Task.Run(() =>
            {
                try {
                    if (null != _retryTimer)
                    {
                        LogManager.Instance.Write();
                        _retryTimer.Cancel();
                        _retryTimer = null;
                    }
                }
                catch(Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                }
            });
            
        }

        /// <summary>
        /// Clears the retry timer before retrying so a failure inside RetryConnect can schedule a
        /// new one.
        /// </summary>
        private async void _retryConnectTimer_tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write();
            await StopRetryConnectTimer();
            await RetryConnect();
        }
    }

}
