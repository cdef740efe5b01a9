/*
 * Keeps the Windows clipboard in step with a paired device: it turns a sync session on and off,
 * reads the local clipboard when asked, and writes clipboard data that arrives from the peer.
 * Start and stop requests are routed through _taskQueue; they bring up Wi-Fi Direct when that
 * connection type is configured, open a socket listener, and react to connector and socket events,
 * with OnStart marking the session on once the socket connects. Clipboard reads and writes run on
 * freshly created STA threads. Outgoing and incoming items share one locked queue that is drained
 * one item at a time through _transmissionTaskQueue, and _currentClipboardData together with
 * _internalClipboardStatus hold the queue while a connection or file transfer is pending. Status
 * changes are raised on thread-pool tasks and mirrored into the stored companion device settings.
 */
using Quavilor.Collections;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Toast;
using Quavilor.Storage;
using Quavilor.SystemServices.Runtime.InteropServices;
using Quavilor.Threading;
using Quavilor.Toast;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;
using Task = System.Threading.Tasks.Task;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public class ClipboardManager
    {
        /// <summary>
        /// Created by the Instance getter the first time it is read; nothing in this class clears
        /// it afterwards.
        /// </summary>
        private static ClipboardManager _instance = null;
        /// <summary>
        /// Every enqueue, dequeue, clear and count on _clipboardQueue takes this lock, because
        /// items are added from thread-pool tasks (ClipboardManager_DataReturned) and from incoming
        /// messages while the drain runs elsewhere.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Public session status. OnStatusChanged writes it from a background task unless
        /// isStatusChange is false, and StopClipboard sets it to None at the end of every stop.
        /// </summary>
        private ClipboardStatus _clipboardStatus;
        /// <summary>
        /// Set by StartClipboard before any await and cleared by OnStart, OnClipboardConnected and
        /// Reset; while it is true a second StartClipboard returns at once.
        /// </summary>
        private bool _isClipboardTurningOn = false;
        /// <summary>
        /// Gate for WaitAndGetClipboard and WaitAndSetClipboard: both do nothing while this is
        /// false. Set by OnStart and OnClipboardConnected, cleared by Reset.
        /// </summary>
        private bool _isClipboardOn = false;
        /// <summary>
        /// Start, stop, get and set requests are all handed to this queue, so they are kept apart
        /// from the transfer work on _transmissionTaskQueue.
        /// </summary>
        private TaskQueue _taskQueue = new TaskQueue(1);
        /// <summary>
        /// Only ProcessClipboardQueue is scheduled on this queue, from
        /// WaitAndProcessClipboardQueue.
        /// </summary>
        private TaskQueue _transmissionTaskQueue = new TaskQueue(1);
        /// <summary>
        /// Holds outgoing items (IsForSending true, built by GetClipboardData) and incoming items
        /// (built by ProcessReceiveClipboardData) in one queue, so sends and receives are handled
        /// in arrival order.
        /// </summary>
        private DualQueue<ClipboardData> _clipboardQueue = new DualQueue<ClipboardData>();
        /// <summary>
        /// The item being handled. While it is non-null IsPossibleToProcessClipboard is false, so
        /// no further item is taken; ResetCurrentClipboard clears it.
        /// </summary>
        private ClipboardData _currentClipboardData = null;
        /// <summary>
        /// Last clipboard string read or written. IsDuplicatedString compares new reads with it,
        /// and SetClipboardData stores what it writes here so that reading back its own write is
        /// not sent to the peer again.
        /// </summary>
        private string _previousClipboardString = "";
        /// <summary>
        /// Used both as the attempt count of the TryGet helpers and as the retry count given to
        /// SetDataObject; with the 100 ms delay, ten failed reads spend about one second sleeping,
        /// because a sleep follows every failure, including the last.
        /// </summary>
        private readonly int ClipboardRetryTimes = 10;
        private readonly int ClipboardRetryDelay = 100;

        /// <summary>
        /// Spacing variants of the HTML fragment start marker, tried in list order; only the first
        /// variant found in the text is used for cutting.
        /// </summary>
        private readonly List<string> StartFragmentTags = new List<string>() { "<!--StartFragment-->", "<!--StartFragment -->", "<!-- StartFragment-->" };
        /// <summary>
        /// Matching spacing variants of the end marker, used the same way by
        /// GetEndFragmentTagRemovedHTML.
        /// </summary>
        private readonly List<string> EndFragmentTags = new List<string>() { "<!--EndFragment-->", "<!--EndFragment -->", "<!-- EndFragment-->" };
        /// <summary>
        /// Private gate for queue draining, separate from the public status: Connecting, Ready or
        /// Sharing here make IsConnectingOrSharing true and stop WaitAndProcessClipboardQueue.
        /// WiFiDirectConnector_Connected sets Ready, ReadyFileTransfer sets Sharing, and
        /// ResetCurrentClipboard or OnStart put it back to None.
        /// </summary>
        private ClipboardStatus _internalClipboardStatus;

        /// <summary>
        /// Returns the shared instance and creates it on first read; all the state below belongs to
        /// that one object.
        /// </summary>
        public static ClipboardManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ClipboardManager();
                }

                return _instance;
            }
        }

        public ClipboardStatus ClipboardStatus
        {
            get { return _clipboardStatus; }
            set { _clipboardStatus = value; }
        }

        public bool IsClipboardTurningOn
        {
            get { return _isClipboardTurningOn; }
            set { _isClipboardTurningOn = value; }
        }

        /// <summary>
        /// The public setter lets outside code change the flag that gates WaitAndGetClipboard and
        /// WaitAndSetClipboard without going through start or stop.
        /// </summary>
        public bool IsClipboardOn
        {
            get { return _isClipboardOn; }
            set { _isClipboardOn = value; }
        }

        /// <summary>
        /// Raised by GetClipboardData for each accepted read. OnStart subscribes
        /// ClipboardManager_DataReturned, which queues the item for sending; Reset removes that
        /// handler, so after a stop the null-conditional raise finds no subscriber and the read
        /// goes nowhere.
        /// </summary>
        private event global::System.EventHandler<ClipboardData> DataReturned;

        /// <summary>
        /// Carries the ClipboardStatus cast to int. OnStatusChanged raises it inside Task.Run, so
        /// handlers run on a thread-pool thread rather than on the caller's thread.
        /// </summary>
        public event global::System.EventHandler<int> StatusChanged;

        /// <summary>
        /// Raised on a new background STA thread with a ClipboardData whose EventRequestType is
        /// Registration or Deregistration; for deregistration after a receive, the same object also
        /// carries the received string, file list and type.
        /// </summary>
        public event global::System.EventHandler<ClipboardData> ClipboardChangedEventRequested;

        /// <summary>
        /// Starts a session unless one is starting or on. After marking it as starting and
        /// announcing Connecting, the path depends on connectivity: an already connected socket
        /// only flips the flags; otherwise the sync-on command is sent and, when a link exists, the
        /// socket listener is opened, whose Connected event later runs OnStart. Without a Wi-Fi
        /// Direct link the connector is initialized and the listener is opened from
        /// WiFiDirectConnector_Connected.
        /// </summary>
        public async Task StartClipboard()
        {
            LogManager.Instance.Write("", "StartClipboard");
            if (IsClipboardTurningOnOrTurnedOn())
            {
                return;
            }

            // Set before the first await, so a call that reaches StartClipboard while this one is
            // still connecting hits the guard above and returns.
            _isClipboardTurningOn = true;

            OnStatusChanged(ClipboardStatus.Connecting);
            // The connector handlers are attached before the connectivity check and before
            // Initialize below, so a Connected event raised during initialization reaches
            // WiFiDirectConnector_Connected.
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {
                ReadyForWiFiDirect();
            }

            if (AnyTypeOfConnectivityIsConnected())
            {
                // Socket already up: only the flags and the public status change. OnStart is not
                // run on this path, so no clipboard-change registration is requested and queued
                // items are not drained here.
                if (ClipboardSocketController.Instance.IsConnected())
                {
                    OnClipboardConnected();
                }
                else
                {
                    // Ready is announced, the sync-on command goes to the peer, and the listener
                    // is opened 500 ms later on the host name from GetLocalHostName; success then
                    // arrives as ClipboardSocketController_Connected and failure as
                    // ClipboardSocketController_ConnectionFailed.
                    OnStatusChanged(ClipboardStatus.Ready);
                    await ClipdataSyncCommand.Send(true);
                    await Task.Delay(500);
                    await ReadyForSocketConnection(GetLocalHostName());
                }
            }
            else
            {
                // No Wi-Fi Direct link yet: the connector is initialized and the sync-on command
                // is sent; the listener is opened only when the connector raises Connected with
                // its local host name.
                if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
                {
                    await WiFiDirectConnector.Instance.Initialize(false);
                }

                await ClipdataSyncCommand.Send(true);
            }
        }

        /// <summary>
        /// True while a start is in progress or the session is on; StartClipboard uses it as a
        /// guard, and StopClipboard and DeinitializeWiFiDirect use it to pick their behaviour.
        /// </summary>
        private bool IsClipboardTurningOnOrTurnedOn()
        {
            if (_isClipboardTurningOn || _isClipboardOn)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only Wi-Fi Direct needs a link before the socket listener can be opened; every other
        /// connection type counts as connected.
        /// </summary>
        private bool AnyTypeOfConnectivityIsConnected()
        {
            if (ValnoRiaSettings.ValnoRiaConnectionType != ValnoRiaConnectionType.WiFiDirect)
            {
                return true;
            }

            return WiFiDirectConnector.Instance.IsConnected();
        }

        /// <summary>
        /// For non-Wi-Fi-Direct connections the host name is the authenticated device's
        /// LocalAddress, which is null when no device is authenticated; for Wi-Fi Direct it comes
        /// from the connector.
        /// </summary>
        private string GetLocalHostName()
        {
            if (ValnoRiaSettings.ValnoRiaConnectionType != ValnoRiaConnectionType.WiFiDirect)
            {
                return AuthenticationLocalSettings.AuthenticatedDevice?.LocalAddress;
            }
            else
            {
                return WiFiDirectConnector.Instance.LocalHostName;
            }
        }

        private void ReadyForWiFiDirect()
        {
            RegisterWiFiDirectEvent();
        }

        /// <summary>
        /// Handlers are attached before the listener open is queued, so Connected, ConnectionFailed
        /// and Completed raised by the open are not missed. Registration removes earlier
        /// subscriptions first, so repeated starts keep one of each.
        /// </summary>
        private async Task ReadyForSocketConnection(string hostName)
        {
            RegisterClipboardSocketEvent();
            await ClipboardSocketController.Instance.QueueOpenSocketListener(hostName);
        }

        /// <summary>
        /// Hands StartClipboard to _taskQueue and awaits the task that Enqueue returns; the log
        /// lines bracket that wait.
        /// </summary>
        public async Task WaitAndStartClipboard()
        {
            LogManager.Instance.Write("In", "WaitAndStartClipboard");
            await _taskQueue.Enqueue(StartClipboard);
            LogManager.Instance.Write("Out", "WaitAndStartClipboard");
        }

        /// <summary>
        /// When called without a reason, this wrapper passes WiFiDirectDisconnectReason.None on,
        /// not the ClipboardFinished default that StopClipboard has when called directly.
        /// </summary>
        public async Task WaitAndStopClipboard(bool needWiFiDirectDeinitialize, ClipboardStatus status = ClipboardStatus.Closed, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("In", "WaitAndStopClipboard");
            await _taskQueue.Enqueue(() => StopClipboard(needWiFiDirectDeinitialize, status, reason));
            LogManager.Instance.Write("Out", "WaitAndStopClipboard");
        }

        /// <summary>
        /// The socket is closed first. If the session was starting or on, the sync-off command goes
        /// to the peer and the status is raised without being stored (isStatusChange false), so the
        /// background task cannot overwrite the None written at the end. Wi-Fi Direct teardown runs
        /// before Reset, because DeinitializeWiFiDirect reads the on and turning-on flags that
        /// Reset clears.
        /// </summary>
        public async Task StopClipboard(bool needWiFiDirectDeinitialize, ClipboardStatus status = ClipboardStatus.Closed, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.ClipboardFinished)
        {
            LogManager.Instance.Write("", "StopClipboard");
            await FinishClipboardSocketController();

            if (IsClipboardTurningOnOrTurnedOn())
            {
                await ClipdataSyncCommand.Send(false);
                OnStatusChanged(status, false);
            }

            await DeinitializeWiFiDirect(needWiFiDirectDeinitialize, reason);

            Reset();

            _clipboardStatus = ClipboardStatus.None;
        }

        /// <summary>
        /// If the session is off, only the event handlers are detached. A stopped notification
        /// session always tears Wi-Fi Direct down. A running ValnoRia process or an active file
        /// share keeps the link up. In every other case the caller decides.
        /// </summary>
        private async Task DeinitializeWiFiDirect(bool needWiFiDirectDeinitialize, WiFiDirectDisconnectReason reason)
        {
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {
                if (!IsClipboardTurningOnOrTurnedOn())
                {
                    await FinishWiFiDirectConnector();
                }
                else if (reason == WiFiDirectDisconnectReason.NotificationSessionStopped)
                {
                    await FinishWiFiDirectConnector(true, reason);
                }
                else if (Quavilor.Foundation.Diagnostics.Processes.IsRunningProcess("ValnoRia") || ShareManager.Instance.IsFileSharing)
                {
                    await FinishWiFiDirectConnector();
                }
                else
                {
                    await FinishWiFiDirectConnector(needWiFiDirectDeinitialize, reason);
                }
            }
        }

        /// <summary>
        /// The three connector handlers are detached on every call; the connector is deinitialized
        /// only when needDeinitialize is true, and then with the given reason.
        /// </summary>
        private async Task FinishWiFiDirectConnector(bool needDeinitialize = false, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.ClipboardFinished)
        {
            LogManager.Instance.Write(String.Format("needDeinitialize : {0}", needDeinitialize), "FinishWiFiDirectConnector");
            DeregisterWiFiDirectEvent();

            if (needDeinitialize)
            {
                LogManager.Instance.Write(String.Format("reason : {0}", reason), "FinishWiFiDirectConnector");
                await WiFiDirectConnector.Instance.Deinitialize(reason);
            }
        }

        /// <summary>
        /// Raised after StartClipboard attached this handler and initialized the connector; it
        /// continues the start by announcing Ready and opening the socket listener on the host name
        /// carried by the event.
        /// </summary>
        private async void WiFiDirectConnector_Connected(object sender, WiFiDirectConnectedEventArgs e)
        {
            LogManager.Instance.Write("", "WiFiDirectConnector_Connected");

            OnStatusChanged(ClipboardStatus.Ready);
            // Ready blocks queue processing until the clipboard socket connects and OnStart runs.
            _internalClipboardStatus = ClipboardStatus.Ready;
            await ReadyForSocketConnection(e.LocalHostName);
        }

        /// <summary>
        /// Detaches and may deinitialize Wi-Fi Direct for the reported reason, then queues a full
        /// stop with Wi-Fi Direct deinitialization requested. FailedTurnOnWiFiFromPhone gets its
        /// own status; every other reason is reported as Failed.
        /// </summary>
        private async void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectedEventArgs e)
        {
            LogManager.Instance.Write(String.Format("reason : {0}", e.Reason), "WiFiDirectConnector_Disconnected");

            await DeinitializeWiFiDirect(true, e.Reason);

            if (e.Reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
            {
                await WaitAndStopClipboard(true, ClipboardStatus.FailedTurnOnWiFiFromPhone, e.Reason);
            }
            else
            {
                await WaitAndStopClipboard(true, ClipboardStatus.Failed, e.Reason);
            }
        }

        /// <summary>
        /// Status changes from the connector are only logged; they do not alter any state here.
        /// </summary>
        private void WiFiDirectConnector_StatusChanged(object sender, WiFiDirectStatusChangedEventArgs e)
        {
            LogManager.Instance.Write(String.Format("WiFiDirectStatus : {0}", e.Status), "WiFiDirectConnector_StatusChanged");
        }

        /// <summary>
        /// Runs when the clipboard socket connects. The previous string is cleared so the first
        /// copy after connecting is sent even if it equals the last one before the session stopped.
        /// </summary>
        private void OnStart()
        {
            LogManager.Instance.Write("", "OnStart");

            _previousClipboardString = "";
            _isClipboardTurningOn = false;
            _isClipboardOn = true;

            // Ready here means the session came up through Wi-Fi Direct while draining was held;
            // the gate is opened and any items queued meanwhile are drained without waiting for
            // the drain.
            if (_internalClipboardStatus == ClipboardStatus.Ready)
            {
                _internalClipboardStatus = ClipboardStatus.None;

                if (GetClipboardQueueCount() > 0)
                {
                    WaitAndProcessClipboardQueue();
                }
            }

            // Removing before adding keeps exactly one DataReturned subscription when OnStart runs
            // more than once.
            DataReturned -= ClipboardManager_DataReturned;
            DataReturned += ClipboardManager_DataReturned;
            RegisterClipboardChangedEvent();

            // Connected also makes SaveClipboardStatus store IsClipboardOn true on the current
            // companion device.
            OnStatusChanged(ClipboardStatus.Connected);
        }

        /// <summary>
        /// Used when the socket is already connected at start: only the flags and the public status
        /// change, without OnStart's queue handling or event registration.
        /// </summary>
        private void OnClipboardConnected()
        {
            _isClipboardTurningOn = false;
            _isClipboardOn = true;

            OnStatusChanged(ClipboardStatus.Connected);
        }

        /// <summary>
        /// The handler removes itself so later Connected events from the same controller do not run
        /// OnStart again; the next RegisterClipboardSocketEvent attaches it anew.
        /// </summary>
        private async void ClipboardSocketController_Connected(object sender, EventArgs e)
        {
            LogManager.Instance.Write("", "ClipboardSocketController_Connected");
            ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
            OnStart();
        }

        /// <summary>
        /// A failed socket connection stops the session with Failed and passes false, so this path
        /// on its own does not ask for Wi-Fi Direct deinitialization.
        /// </summary>
        private async void ClipboardSocketController_ConnectionFailed(object sender, EventArgs e)
        {
            LogManager.Instance.Write("", "ClipboardSocketController_ConnectionFailed");
            await WaitAndStopClipboard(false, ClipboardStatus.Failed);
        }

        /// <summary>
        /// Received: a ClipboardData is built from the event's strings, file list and share type,
        /// and a deregistration request carrying it is raised. Sent: the toast and analytics run,
        /// and ContinueClipboard clears the current item and starts the next one. Any other status
        /// is ignored.
        /// </summary>
        private async void ClipboardSocketController_Completed(object sender, SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("", "ClipboardSocketController_Completed");
            FileShareStatus status = args.LastFileShareStatus;

            if (status == FileShareStatus.Received)
            {
                ClipboardData clipboardData = new ClipboardData()
                {
                    ClipboardString = args.ClipboardStrings,
                    FileList = args.FileList,
                    Type = (int)args.ClipboardShareType
                };

                DeregisterClipboardChangedEvent(clipboardData);
            }
            else if (status == FileShareStatus.Sent)
            {
                await ReportClipboardSent();
                ContinueClipboard();
            }
        }

        /// <summary>
        /// The item is queued for sending on a thread-pool task that is not awaited, so
        /// GetClipboardData's STA thread returns without waiting for the queue or the transfer.
        /// </summary>
        private async void ClipboardManager_DataReturned(object sender, ClipboardData clipboardData)
        {
            //Acccess Violation을 방지하기 위하여 비동기로 변경
            Task.Run(() =>
            {
                LogManager.Instance.Write("", "ClipboardManager_DataReturned");
                ProcessClipboardData(clipboardData);
            });
        }

        /// <summary>
        /// Clears the last string, the current item, the pending queue and both session flags,
        /// removes the DataReturned handler, and raises a deregistration request with an empty
        /// ClipboardData that carries no received payload.
        /// </summary>
        private void Reset()
        {
            _previousClipboardString = "";

            ResetCurrentClipboard();
            ClearClipboardQueue();

            DataReturned -= ClipboardManager_DataReturned;
            DeregisterClipboardChangedEvent(new ClipboardData());

            _isClipboardTurningOn = false;
            _isClipboardOn = false;
        }

        #region File Transition

        /// <summary>
        /// Both wrappers hand the whole item to the socket controller; the controller's Completed
        /// event later reports Sent or Received.
        /// </summary>
        private async Task SendFile(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("In", "SendFile");
            await ClipboardSocketController.Instance.SendFile(clipboardData);
            LogManager.Instance.Write("Out", "SendFile");
        }

        private async Task ReceiveFile(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("In", "ReceiveFile");
            await ClipboardSocketController.Instance.ReceiveFile(clipboardData);
            LogManager.Instance.Write("Out", "ReceiveFile");
        }

        #endregion File Transition

        /// <summary>
        /// Callers return before anything happens: the task first mirrors the status into the
        /// companion device settings, then optionally stores it in _clipboardStatus, then raises
        /// StatusChanged with the int value.
        /// </summary>
        private void OnStatusChanged(ClipboardStatus status, bool isStatusChange = true)
        {
            //Acccess Violation을 방지하기 위하여 비동기로 변경
            Task.Run(() =>
            {
                SaveClipboardStatus(status);

                if (isStatusChange)
                {
                    _clipboardStatus = status;
                }

                StatusChanged?.Invoke(this, (int)status);
            });
        }

        /// <summary>
        /// Connected stores true and ClosedByUser or Failed store false; every other status,
        /// including the Closed default of a stop and FailedTurnOnWiFiFromPhone, leaves the stored
        /// flag as it was.
        /// </summary>
        private void SaveClipboardStatus(ClipboardStatus status)
        {
            if (status == ClipboardStatus.Connected)
            {
                UpdateCompanionDeviceClipboardStatus(true);
            }
            else if (status == ClipboardStatus.ClosedByUser || status == ClipboardStatus.Failed)
            {
                UpdateCompanionDeviceClipboardStatus(false);
            }
        }

        /// <summary>
        /// Handlers are detached before the close is queued, so events raised while the connection
        /// closes no longer reach this manager's handlers.
        /// </summary>
        private async Task FinishClipboardSocketController()
        {
            DeregisterClipboardSocketEvent();
            await ClipboardSocketController.Instance.QueueCloseConnection();
        }

        /// <summary>
        /// Shows the toast first, then logs the sent event with the authenticated device's type as
        /// the connection type.
        /// </summary>
        private async Task ReportClipboardSent()
        {
            await ShowClipboardToast();
            ValnoRiaAnalytics.Log(new ClipboardSentEventLog()
                .AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }

        /// <summary>
        /// Same sequence as ReportClipboardSent, logging the received event; SetClipboardData calls
        /// it only after a successful write.
        /// </summary>
        private async Task ReportClipboardReceived()
        {
            await ShowClipboardToast();
            ValnoRiaAnalytics.Log(new ClipboardReceivedEventLog()
                .AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
        }

        /// <summary>
        /// Each toast gets a fresh GUID tag in the Clipboard group, so the removal three seconds
        /// later, on a thread-pool task, takes away exactly that toast; a failed removal is only
        /// logged.
        /// </summary>
        private async Task ShowClipboardToast()
        {
            if (!NotificationLocalSettings.IsBlockClipboardToast)
            {
                LogManager.Instance.Write("", "ShowClipboardToast");
                string group = "Clipboard";
                string tag = Guid.NewGuid().ToString();
                ShowToastNotification.ShowToast(BuildClipboardToastXml(), group, tag);

                //Auto-Close
                global::System.Threading.Tasks.Task.Run(async () =>
                {
                    await global::System.Threading.Tasks.Task.Delay(3000);
                    try
                    {
                        Windows.UI.Notifications.ToastNotificationManager.History.Remove(tag, group);
                        LogManager.Instance.Write("Clipboard Toast Removed", "ShowClipboardToast");
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("Exception : " + ex.Message, "ShowClipboardToast");
                        LogManager.Instance.Write(ex.StackTrace, "ShowClipboardToast");
                    }
                });
            }
            else
            {
                LogManager.Instance.Write("Clipboard Toast is Blocked", "ShowClipboardToast");
            }
        }

        /// <summary>
        /// The toast's title and body come from the DisplayName and VALNORIA_COPIED_TO_CLIPBOARD
        /// resources, with one block action and the clipboard icon as app logo.
        /// </summary>
        private string BuildClipboardToastXml()
        {
            var resourceLoader = ResourceLoader.GetForViewIndependentUse();

            ToastData data = new ToastData
            {
                Duration = DurationOption.Auto,
                LaunchType = ActivationTypeOption.Foreground,
                LaunchArgs = "Category=Clipboard",
                TitleText = resourceLoader.GetString("DisplayName")
            };

            string copiedToClipboard = resourceLoader.GetString("VALNORIA_COPIED_TO_CLIPBOARD");
            data.BodyStrings.Add(copiedToClipboard);

            ToastAction action = new ToastAction();
            action.Content = resourceLoader.GetString("VALNORIA_BLOCK_NOTIFICATIONS");

            // The block action activates in the background when a reply task is available and in
            // the foreground otherwise.
            if (ToastReply.IsReplyTaskAvailable())
            {
                action.ActionType = ActivationTypeOption.Background;
            }
            else
            {
                action.ActionType = ActivationTypeOption.Foreground;
            }

            // The action's arguments extend the launch arguments, giving
            // Category=Clipboard;Action=Block.
            action.ActionArgs = $"{data.LaunchArgs};Action=Block";
            data.Actions.Add(action);

            ToastImage image = new ToastImage()
            {
                Placement = ToastImage.PlacementOption.AppLogo,
                Source = NotificationData.ClipboardToastIconPath
            };

            data.Images.Add(image);

            return data.GetToastXmlString();
        }

        #region Registration of Events

        /// <summary>
        /// Detaching before attaching keeps each connector handler subscribed once, however many
        /// times a start runs.
        /// </summary>
        private void RegisterWiFiDirectEvent()
        {
            DeregisterWiFiDirectEvent();
            WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnector_StatusChanged;
        }

        private void DeregisterWiFiDirectEvent()
        {
            WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;
        }

        /// <summary>
        /// Same detach-then-attach pattern for the three socket handlers;
        /// FinishClipboardSocketController removes them again on stop.
        /// </summary>
        private void RegisterClipboardSocketEvent()
        {
            DeregisterClipboardSocketEvent();
            ClipboardSocketController.Instance.Connected += ClipboardSocketController_Connected;
            ClipboardSocketController.Instance.ConnectionFailed += ClipboardSocketController_ConnectionFailed;
            ClipboardSocketController.Instance.Completed += ClipboardSocketController_Completed;
        }

        private void DeregisterClipboardSocketEvent()
        {
            ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
            ClipboardSocketController.Instance.ConnectionFailed -= ClipboardSocketController_ConnectionFailed;
            ClipboardSocketController.Instance.Completed -= ClipboardSocketController_Completed;
        }

        /// <summary>
        /// The request runs on a new background STA thread that is not joined, so this method
        /// returns before the ClipboardChangedEventRequested handlers have run. It is called from
        /// OnStart and after every SetClipboardData.
        /// </summary>
        private void RegisterClipboardChangedEvent()
        {
            LogManager.Instance.Write("", "RegisterClipboardChangedEvent");
            ClipboardData clipboardData = new ClipboardData()
            {
                EventRequestType = (int)ClipboardEventRequestType.Registration
            };

            Thread STA = new Thread(() => OnClipboardChangedEventRequested(clipboardData));
            STA.IsBackground = true;
            STA.SetApartmentState(ApartmentState.STA);
            STA.Start();
        }

        /// <summary>
        /// Sets EventRequestType on the object it is given instead of building a new one, so the
        /// received item passed by ClipboardSocketController_Completed or ReceiveClipboard reaches
        /// the handlers with its data intact.
        /// </summary>
        private void DeregisterClipboardChangedEvent(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("", "DeregisterClipboardChangedEvent");
            clipboardData.EventRequestType = (int)ClipboardEventRequestType.Deregistration;

            Thread STA = new Thread(() => OnClipboardChangedEventRequested(clipboardData));
            STA.IsBackground = true;
            STA.SetApartmentState(ApartmentState.STA);
            STA.Start();
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing and the STA thread simply
        /// ends.
        /// </summary>
        private void OnClipboardChangedEventRequested(ClipboardData clipboardData)
        {
            ClipboardChangedEventRequested?.Invoke(this, clipboardData);
        }

        #endregion Registration of Events

        /// <summary>
        /// Encodes the frame as PNG into LocalFolder\clipboard with a tick-based name, then returns
        /// a one-entry list with name, path and size. A failed save is only logged and the entry is
        /// still returned; if Path.Combine itself threw, FilePath stays empty.
        /// </summary>
        private List<FileDataContract> GetSendingFileList(BitmapFrame bitmapFrame)
        {
            LogManager.Instance.Write("", "GetSendingFileList");
            PngBitmapEncoder encoder = null;
            FileStream fileStream = null;
            string localFolder = FlowFolders.LocalFolder + "\\clipboard";
            string fileName = $"Clipboard_{DateTime.Now.Ticks}.png";
            string filePath = string.Empty;

            try
            {
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(bitmapFrame);

                try
                {
                    filePath = Path.Combine(localFolder, fileName);
                    // GetFileName of the combined path gives back the generated name, which is
                    // what the entry reports.
                    fileName = Path.GetFileName(filePath);
                    using (fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }

                    LogManager.Instance.Write("Receive File Name : " + fileName, "GetSendingFileList");
                }

                catch (Exception ex)
                {
                    LogManager.Instance.Write("Wrong file name!!! Exception : " + ex.Message, "GetSendingFileList");
                }
            }

            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message, "GetSendingFileList");
            }

            List<FileDataContract> fileList = new List<FileDataContract>();
            FileDataContract file = new FileDataContract();
            file.FileName = fileName;
            file.FilePath = filePath;
            file.FileSize = FileManager.GetFileSize(filePath);

            fileList.Add(file);

            return fileList;
        }

        /// <summary>
        /// Drops any directory part, places the name under LocalFolder\clipboard through
        /// GetFilePathWithoutDuplication, and creates an empty file there to hold the name; the
        /// returned name can differ from the input. ProcessReceiveClipboardData writes it back into
        /// the received file list.
        /// </summary>
        private string GetClipboardFileName(string fileName)
        {
            LogManager.Instance.Write("File Name : " + fileName, "GetClipboardFileName");
            string receivePath = string.Empty;
            string localFolder = FlowFolders.LocalFolder + "\\clipboard";
            fileName = GetLeafFileName(fileName);

            try
            {
                LogManager.Instance.Write("Receive File Name : " + fileName, "GetClipboardFileName");
                receivePath = Path.Combine(localFolder, fileName);
                receivePath = FileManager.GetFilePathWithoutDuplication(receivePath, false);
                using (FileStream fileStream = new FileStream(receivePath, FileMode.Create)) { }
                fileName = Path.GetFileName(receivePath);
            }

            catch (Exception ex)
            {
                LogManager.Instance.Write("Wrong file name!!! Exception : " + ex.Message, "GetClipboardFileName");

                try
                {
                    // Fallback name: ticks plus the text after the last dot, so "a.png" becomes
                    // "<ticks>.png", and a name without a dot becomes "<ticks>.<whole name>"
                    // because Split returns the whole string as the last element.
                    fileName = DateTime.Now.Ticks.ToString() + "." + fileName.Split('.').Last();
                    receivePath = Path.Combine(localFolder, fileName);
                    receivePath = FileManager.GetFilePathWithoutDuplication(receivePath, false);
                    using (FileStream fileStream = new FileStream(receivePath, FileMode.Create)) { }
                    fileName = Path.GetFileName(receivePath);
                }

                catch (Exception exTicks)
                {
                    LogManager.Instance.Write("Wrong file name!!! (Ticks) Exception : " + exTicks.Message, "GetClipboardFileName");
                }
            }

            // receivePath stays empty only when no path could be built; the two log texts tell the
            // cases apart, and the same fileName is returned either way.
            if (!string.IsNullOrEmpty(receivePath))
            {
                LogManager.Instance.Write("Real File Name : " + fileName, "GetClipboardFileName");
            }
            else
            {
                LogManager.Instance.Write("Real File Name(2) : " + fileName, "GetClipboardFileName");
            }

            return fileName;
        }

        /// <summary>
        /// Keeps what follows the last backslash, slash or colon: "C:\\in/pic.png" becomes
        /// "pic.png", "pic.png" stays unchanged, and null or empty input is returned as it is.
        /// </summary>
        private static string GetLeafFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            int separatorIndex = fileName.LastIndexOfAny(new[] { '\\', '/', ':' });
            return separatorIndex >= 0 ? fileName.Substring(separatorIndex + 1) : fileName;
        }

        #region GetClipboard

        /// <summary>
        /// While the session is off nothing is read; otherwise the read is handed to _taskQueue and
        /// its task is awaited.
        /// </summary>
        public async Task WaitAndGetClipboard()
        {
            if (_isClipboardOn)
            {
                await _taskQueue.Enqueue(() => GetClipboard());
            }
        }

        /// <summary>
        /// Same gate for writes: data arriving while the session is off is not written to the
        /// clipboard.
        /// </summary>
        public async Task WaitAndSetClipboard(ClipboardData clipboardData)
        {
            if (_isClipboardOn)
            {
                await _taskQueue.Enqueue(() => SetClipboard(clipboardData));
            }
        }

        private async Task GetClipboard()
        {
            await StartSTATask(() => GetClipboardData());
        }

        private async Task SetClipboard(ClipboardData clipboardData)
        {
            await StartSTATask(() => SetClipboardData(clipboardData));
        }

        /// <summary>
        /// Runs func on a new STA thread, as the WPF clipboard calls need. The TaskCompletionSource
        /// holds the Task that func returns, and the returned Task&lt;Task&gt; is awaited as a
        /// plain Task, so callers wait until func has returned its task, not until that inner task
        /// has finished.
        /// </summary>
        private Task StartSTATask(Func<Task> func)
        {
            var tcs = new TaskCompletionSource<Task>();
            Thread thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// Access the Windows clipboard for get data.
        /// </summary>
        private async Task GetClipboardData()
        {
            LogManager.Instance.Write("In", "GetClipboardData");
            try
            {
                ClipboardData clipboardData = new ClipboardData()
                {
                    IsForSending = true
                };

                IDataObject dataObject = global::System.Windows.Clipboard.GetDataObject();

                //Get HTML String from the Clipboard.
                if (dataObject.GetDataPresent(global::System.Windows.DataFormats.Html))
                {
                    try
                    {
                        string clipboardString = TryGetClipboardData(dataObject, global::System.Windows.DataFormats.Html);
                        clipboardData.ClipboardString = clipboardString;
                        clipboardData.Type = (int)ClipboardType.HTML;

                        LogManager.Instance.Write(clipboardString, "GetClipboardData");

                        int httpLinkCount = 0;
                        int fileCount = 0;
                        List<FileDataContract> fileList = null;
                        string src = "";
                        #region Separate HTML String

                        // Splitting on '<' gives one piece per tag: "<p><img src=\"x\">" becomes
                        // "", "p>" and "img src=\"x\">".
                        var htmlElementList = clipboardString.Split('<').ToList<string>();

                        for (int i = 0; i < htmlElementList.Count(); i++)
                        {
                            // Any piece containing the substring img or IMG is checked for a src
                            // value; abs:src= is used instead of src= when the piece contains it.
                            if (htmlElementList[i].Contains("img") || htmlElementList[i].Contains("IMG"))
                            {
                                src = "src=";

                                if (htmlElementList[i].Contains("abs:src="))
                                {
                                    src = "abs:src=";
                                }

                                string htmlElementLinkValue = GetAttributeValue(htmlElementList[i], src);

                                if (!string.IsNullOrEmpty(htmlElementLinkValue))
                                {
                                    //Http
                                    if (htmlElementLinkValue.StartsWith("http") || htmlElementLinkValue.StartsWith("https"))
                                    {
                                        httpLinkCount++;
                                    }
                                    //File
                                    else if (htmlElementLinkValue.StartsWith("file"))
                                    {
                                        try
                                        {
                                            LogManager.Instance.Write(htmlElementLinkValue, "GetClipboardData");
                                            var filePath = htmlElementLinkValue.Replace("file:///", "");

                                            if (fileList == null)
                                            {
                                                fileList = new List<FileDataContract>();
                                            }

                                            FileDataContract file = new FileDataContract();
                                            file.FileName = Path.GetFileName(filePath);
                                            file.FilePath = filePath;

                                            file.FileSize = FileManager.GetFileSize(filePath);
                                            fileList.Add(file);

                                            //Count Assigned File Path
                                            fileCount++;
                                        }

                                        catch (Exception ex)
                                        {
                                            LogManager.Instance.Write("Failed to add a file - Exception : " + ex.Message, "GetClipboardData");
                                            LogManager.Instance.Write(ex.StackTrace, "GetClipboardData");
                                        }
                                    }
                                }
                            }
                        }
                        #endregion

                        LogManager.Instance.Write(String.Format("Html - Http Count : {0}, Local File Count : {1}", httpLinkCount, fileCount), "GetClipboardData");

                        // The duplicate check runs on the raw HTML string; a duplicate raises
                        // nothing and returns, and the file list is attached only to an accepted
                        // item.
                        if (!IsDuplicatedString(clipboardData.ClipboardString))
                        {
                            if (fileList != null)
                            {
                                clipboardData.FileList = fileList;
                            }

                            DataReturned?.Invoke(this, clipboardData);
                        }

                        return;
                    }

                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("Exception : " + ex.Message, "GetClipboardData");
                        return;
                    }
                }

                //Get Unicode Text String from the Clipboard.
                if (dataObject.GetDataPresent(global::System.Windows.DataFormats.UnicodeText))
                {
                    try
                    {
                        LogManager.Instance.Write("UnicodeText", "GetClipboardData");
                        string clipboardString = TryGetClipboardData(dataObject, global::System.Windows.DataFormats.UnicodeText);
                        clipboardData.ClipboardString = clipboardString;
                        clipboardData.Type = (int)ClipboardType.Text;

                        if (!IsDuplicatedString(clipboardData.ClipboardString))
                        {
                            DataReturned?.Invoke(this, clipboardData);
                        }

                        return;
                    }

                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("Exception : " + ex.Message, "GetClipboardData");
                        return;
                    }
                }

                //Get Text String from the Clipboard.
                if (dataObject.GetDataPresent(global::System.Windows.DataFormats.Text))
                {
                    try
                    {
                        LogManager.Instance.Write("Text", "GetClipboardData");
                        string clipboardString = TryGetClipboardData(dataObject, global::System.Windows.DataFormats.Text);
                        clipboardData.ClipboardString = clipboardString;
                        clipboardData.Type = (int)ClipboardType.Text;

                        if (!IsDuplicatedString(clipboardData.ClipboardString))
                        {
                            DataReturned?.Invoke(this, clipboardData);
                        }

                        return;
                    }

                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("Exception : " + ex.Message, "GetClipboardData");
                        return;
                    }
                }

                //Get Image String from the Clipboard.
                if (dataObject.GetDataPresent(global::System.Windows.DataFormats.Bitmap))
                {
                    clipboardData.Type = (int)ClipboardType.Image;
                    BitmapFrame bitmapFrame = GetBitmapFrame(dataObject.GetDataPresent(global::System.Windows.DataFormats.Dib));

                    if (bitmapFrame == null)
                    {
                        return;
                    }

                    List<FileDataContract> fileList = null;
                    fileList = GetSendingFileList(bitmapFrame);
                    clipboardData.FileList = fileList;
                    // Images skip the duplicate check; their ClipboardString holds the hash code
                    // of the list entry as text, or null when the list is empty.
                    clipboardData.ClipboardString = fileList.FirstOrDefault()?.GetHashCode().ToString();

                    DataReturned?.Invoke(this, clipboardData);
                }
            }

            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message, "GetClipboardData");
            }

            finally
            {
                LogManager.Instance.Write("Out", "GetClipboardData");
            }
        }

        /// <summary>
        /// Reports a duplicate only when the stored string is non-empty and equal; any other string
        /// replaces the stored one. Example: stored "abc" and new "abc" gives true; stored "" and
        /// new "" gives false and keeps "".
        /// </summary>
        private bool IsDuplicatedString(string clipboardString)
        {
            if (!string.IsNullOrEmpty(_previousClipboardString) && _previousClipboardString == clipboardString)
            {
                LogManager.Instance.Write("Get Same Clipboard String.", "IsDuplicatedString");
                return true;
            }
            else
            {
                _previousClipboardString = clipboardString;
                return false;
            }
        }

        /// <summary>
        /// The DIB path is tried first when isAvailableDib is true; any null result there, from a
        /// missing stream or a failed decode, falls back to Clipboard.GetImage.
        /// </summary>
        private BitmapFrame GetBitmapFrame(bool isAvailableDib)
        {
            BitmapFrame bitmapFrame = null;

            if (isAvailableDib)
            {
                bitmapFrame = GetBitmapFrameFromDeviceIndependentBitmap();
            }

            if (bitmapFrame == null)
            {
                bitmapFrame = GetBitmapFrameUsingGetImage();
            }

            return bitmapFrame;
        }

        /// <summary>
        /// The DIB data starts with the info header and has no file header, so one is built and
        /// written in front, giving a complete .bmp stream that BitmapFrame.Create can decode.
        /// OnLoad makes the decode finish before the using blocks dispose the stream.
        /// </summary>
        private BitmapFrame GetBitmapFrameFromDeviceIndependentBitmap()
        {
            try
            {
                using (MemoryStream originalDibStream = TryGetClipboardDib() as global::System.IO.MemoryStream)
                {
                    // A DIB that is not returned as a MemoryStream, including null after all
                    // retries, yields null and the GetImage fallback.
                    if (originalDibStream == null)
                    {
                        return null;
                    }

                    byte[] request = new byte[originalDibStream.Length];
                    originalDibStream.Read(request, 0, request.Length);

                    //Add Bitmap File Header bytes
                    byte[] bitmapHeaderBytes = GetBitmapFileHeaderBytes(request);

                    using (MemoryStream newBitmapStream = new MemoryStream())
                    {
                        newBitmapStream.Write(bitmapHeaderBytes, 0, GetBitmapFileHeaderSize());
                        newBitmapStream.Write(request, 0, request.Length);
                        newBitmapStream.Seek(0, SeekOrigin.Begin);

                        return BitmapFrame.Create(newBitmapStream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteMessage(ex.StackTrace);
                LogManager.Instance.WriteMessage(ex.Message);
            }

            return null;
        }

        private BitmapFrame GetBitmapFrameUsingGetImage()
        {
            if (!global::System.Windows.Clipboard.ContainsImage())
            {
                return null;
            }

            return BitmapFrame.Create(TryGetClipboardImage());
        }

        /// <summary>
        /// Reads BITMAPINFOHEADER from the front of the DIB and derives the file header. With H =
        /// GetBitmapFileHeaderSize(), biSize 40, biSizeImage 30000 and biClrUsed 0: bfSize = H + 40
        /// + 30000 and bfOffsetBits = H + 40. Each used palette colour adds 4 bytes to the pixel
        /// offset.
        /// </summary>
        private byte[] GetBitmapFileHeaderBytes(byte[] dibBuffer)
        {
            //Create new bitmap file header
            BITMAPINFOHEADER bitmapInfoHeader = ByteArrayStructConverter.FromByteArray<BITMAPINFOHEADER>(dibBuffer);

            byte[] bitmapFileHeaderBytes = ByteArrayStructConverter.ToByteArray<BITMAPFILEHEADER>(
                new BITMAPFILEHEADER
                {
                    bfType = BITMAPFILEHEADER.BM,
                    bfSize = this.GetBitmapFileHeaderSize() + bitmapInfoHeader.biSize + bitmapInfoHeader.biSizeImage,
                    bfReserved1 = 0,
                    bfReserved2 = 0,
                    bfOffsetBits = this.GetBitmapFileHeaderSize() + bitmapInfoHeader.biSize + bitmapInfoHeader.biClrUsed * 4
                }
            );

            return bitmapFileHeaderBytes;
        }

        /// <summary>
        /// Taken from Marshal.SizeOf, so the declared layout of BITMAPFILEHEADER decides the byte
        /// count; the same value sizes the header bytes written in
        /// GetBitmapFrameFromDeviceIndependentBitmap.
        /// </summary>
        private int GetBitmapFileHeaderSize()
        {
            return Marshal.SizeOf(typeof(BITMAPFILEHEADER));
        }

        /// <summary>
        /// Up to ClipboardRetryTimes attempts with a ClipboardRetryDelay sleep after each failure;
        /// the first attempt without an exception ends the loop. If all attempts fail, string.Empty
        /// is returned; a non-string result fails the cast and counts as a failed attempt.
        /// </summary>
        private string TryGetClipboardData(IDataObject dataObject, string format)
        {
            string result = string.Empty;

            for (int i = 0; i < ClipboardRetryTimes; i++)
            {
                try
                {
                    result = (string)dataObject.GetData(format, true);
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write(ex.StackTrace, "TryGetClipboardData");
                    LogManager.Instance.Write(ex.Message, "TryGetClipboardData");

                    Thread.Sleep(ClipboardRetryDelay);
                    continue;
                }

                break;
            }

            return result;
        }

        /// <summary>
        /// Same retry pattern for the DIB format; null is returned when every attempt fails.
        /// </summary>
        private object TryGetClipboardDib()
        {
            object result = null;

            for (int i = 0; i < ClipboardRetryTimes; i++)
            {
                try
                {
                    result = global::System.Windows.Clipboard.GetData(global::System.Windows.DataFormats.Dib);
                }
                catch (Exception ex)
                {

                    LogManager.Instance.Write(ex.StackTrace, "TryGetClipboardDib");
                    LogManager.Instance.Write(ex.Message, "TryGetClipboardDib");

                    Thread.Sleep(ClipboardRetryDelay);
                    continue;
                }

                break;
            }

            return result;
        }

        /// <summary>
        /// Same retry pattern for Clipboard.GetImage; null after every attempt fails.
        /// </summary>
        private BitmapSource TryGetClipboardImage()
        {
            BitmapSource result = null;

            for (int i = 0; i < ClipboardRetryTimes; i++)
            {
                try
                {
                    result = global::System.Windows.Clipboard.GetImage();
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write(ex.StackTrace, "TryGetClipboardImage");
                    LogManager.Instance.Write(ex.Message, "TryGetClipboardImage");

                    Thread.Sleep(ClipboardRetryDelay);
                    continue;
                }

                break;
            }

            return result;
        }
        #endregion GetClipboard

        #region SetClipboard

        /// <summary>
        /// Access the Windows clipboard for set data.
        /// </summary>
        private async Task SetClipboardData(ClipboardData clipboardData)
        {
            LogManager.Instance.Write(String.Format("In (Type : {0})", (ClipboardType)clipboardData.Type), "SetClipboardData");

            try
            {
                DataObject dataObj = null;

                switch ((ClipboardType)clipboardData.Type)
                {
                    case ClipboardType.Text:
                        {
                            if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                            {
                                dataObj = new DataObject(global::System.Windows.DataFormats.UnicodeText, clipboardData.ClipboardString, true);
                                // Only UnicodeText is set, so the later read finds no HTML, reads
                                // this same text and IsDuplicatedString rejects it.
                                _previousClipboardString = clipboardData.ClipboardString;
                            }

                            break;
                        }

                    case ClipboardType.HTML:
                        {
                            if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                            {
                                var clipboardHtmlString = clipboardData.ClipboardString;

                                string htmlstring;
                                string plaintext;

                                if (clipboardData.FileList != null && clipboardData.FileList.Count > 0)
                                {
                                    var fileFolder = Path.Combine(FlowFolders.LocalFolder, "clipboard");
                                    int assignedFileCount = 0;
                                    string src = "";

                                    var htmlElementList = clipboardHtmlString.Split('<').ToList<string>();

                                    for (int i = 0; i < htmlElementList.Count(); i++)
                                    {
                                        if (assignedFileCount >= clipboardData.FileList.Count)
                                        {
                                            break;
                                        }

                                        if (htmlElementList[i].Contains("img"))
                                        {
                                            src = "src=";

                                            if (htmlElementList[i].Contains("abs:src="))
                                            {
                                                src = "abs:src=";
                                            }

                                            string htmlElementLinkValue = GetAttributeValue(htmlElementList[i], src);

                                            if (!string.IsNullOrEmpty(htmlElementLinkValue))
                                            {
                                                var file = clipboardData.FileList[assignedFileCount];
                                                var path = Path.Combine(fileFolder, file.FileName)
                                                .Replace("\\", "/");

                                                path = "file:///" + path;
                                                htmlElementList[i] = htmlElementList[i].Replace(htmlElementLinkValue, path);
                                                assignedFileCount++;
                                            }
                                        }
                                    }

                                    if (assignedFileCount > 0)
                                    {
                                        // Split removed exactly the '<' characters, so joining on
                                        // '<' rebuilds the original HTML except for the replaced
                                        // values.
                                        clipboardHtmlString = String.Join("<", htmlElementList.ToArray());
                                    }
                                }

                                // The clipboard gets the HTML-format version of the rewritten
                                // markup, and that formatted string becomes the stored previous
                                // string.
                                htmlstring = HtmlFormatHelper.CreateHtmlFormat(clipboardHtmlString);
                                // Plain-text alternative: a lazy regex removes every tag,
                                // including multi-line ones, and entities are then decoded.
                                // Example: <b>a &amp; b</b> becomes a & b.
                                plaintext = global::System.Net.WebUtility.HtmlDecode(
                                global::System.Text.RegularExpressions.Regex.Replace(clipboardHtmlString, @"<(.|\n)*?>", string.Empty));

                                dataObj = new DataObject();
                                dataObj.SetData(global::System.Windows.DataFormats.Html, htmlstring);
                                dataObj.SetData(global::System.Windows.DataFormats.UnicodeText, plaintext);

                                LogManager.Instance.Write("htmlstring(HTML) : " + htmlstring, "SetClipboardData");
                                _previousClipboardString = htmlstring;
                            }
                        }

                        break;

                    case ClipboardType.Image:
                        {
                            if (clipboardData.FileList != null)
                            {
                                var fileFolder = global::System.IO.Path.Combine(FlowFolders.LocalFolder, "clipboard");
                                dataObj = new DataObject();

                                // Several files: the first is set as a System.Drawing.Image, all
                                // of them are listed as IMG tags in the HTML format, and that HTML
                                // is stored as the previous string.
                                if (clipboardData.FileList.Count > 1)
                                {
                                    string fileString = "";

                                    foreach (var file in clipboardData.FileList)
                                    {
                                        var target = global::System.IO.Path.Combine(fileFolder, file.FileName);
                                        LogManager.Instance.Write(target ?? "", "SetClipboardData");

                                        // Only the first file goes on the clipboard as an image.
                                        // The IMG list built here goes on as HTML and is stored as
                                        // the previous string.
                                        if (clipboardData.FileList.IndexOf(file) == 0)
                                        {
                                            global::System.Drawing.Image img = global::System.Drawing.Image.FromFile(target);
                                            global::System.Windows.DataFormat fmt = global::System.Windows.DataFormats.GetDataFormat(typeof(global::System.Drawing.Image).FullName);
                                            dataObj.SetData(fmt.Name, img);
                                        }

                                        var path = target.Replace("\\", "/");
                                        fileString = fileString + "<IMG SRC=\"file:///" + path + "\" />";
                                    }

                                    var htmlstring = HtmlFormatHelper.CreateHtmlFormat(fileString);
                                    dataObj.SetData(global::System.Windows.DataFormats.Html, htmlstring);
                                    LogManager.Instance.Write("htmlstring(Image) : " + htmlstring, "SetClipboardData");
                                    _previousClipboardString = htmlstring;
                                }
                                else
                                {
                                    // One file: it is loaded from LocalFolder\clipboard and set as
                                    // an image. The previous string is emptied, and since
                                    // IsDuplicatedString needs a non-empty stored value, the next
                                    // text or HTML read is not counted as a duplicate.
                                    var file = clipboardData.FileList.FirstOrDefault();

                                    if (file != null)
                                    {
                                        var target = global::System.IO.Path.Combine(fileFolder, file.FileName);
                                        LogManager.Instance.Write(target ?? "", "SetClipboardData");

                                        BitmapImage img = new BitmapImage(new Uri(target));
                                        dataObj.SetImage(img);
                                        _previousClipboardString = "";
                                    }
                                }
                            }
                        }

                        break;
                }

                // dataObj stays null for an empty text or HTML string, a null image list, or a
                // type outside these three cases; then nothing is written and no toast appears,
                // though the finally block still runs. A non-null but empty image list leaves an
                // empty DataObject, which is still written.
                if (dataObj == null)
                {
                    return;
                }

                // SetDataObject does its own retries with the same count and delay; the toast and
                // analytics follow only a successful write.
                if (SetClipboardDataObject(dataObj))
                {
                    await ReportClipboardReceived();
                }
            }

            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message, "SetClipboardData");
            }
            finally
            {
                RegisterClipboardChangedEvent();
                LogManager.Instance.Write("Out", "SetClipboardData");
            }
        }
        #endregion SetClipboard

        /// <summary>
        /// A message with Type 0 and IsSync false stops the session with Failed and asks for Wi-Fi
        /// Direct deinitialization. Any other message becomes an incoming item whose file names are
        /// first placed in the local clipboard folder, and the item then goes through the shared
        /// queue.
        /// </summary>
        public async Task ProcessReceiveClipboardData(ClipboardSyncDataContract clipboardSyncData)
        {
            LogManager.Instance.Write("", "ProcessReceiveClipboardData");

            if (clipboardSyncData.Type == 0 && clipboardSyncData.IsSync == false)
            {
                await WaitAndStopClipboard(true, ClipboardStatus.Failed);
                return;
            }

            ClipboardData clipboardData = new ClipboardData()
            {
                IsForSending = false,
                Type = clipboardSyncData.Type,
                ClipboardString = clipboardSyncData.ClipData
            };

            if (clipboardSyncData.FileList != null)
            {
                foreach (FileDataContract file in clipboardSyncData.FileList)
                {
                    string fileName = file.FileName;
                    // The contract's FileName is overwritten in place with the placed name, and
                    // SetClipboardData later opens LocalFolder\clipboard combined with that name.
                    file.FileName = GetClipboardFileName(fileName);
                }

                clipboardData.FileList = clipboardSyncData.FileList;
            }

            await ProcessClipboardData(clipboardData);
        }

        /// <summary>
        /// The lower-cased copy is used only to find the attribute, and quotes are read from the
        /// original. The value runs from the first quote after the attribute to the next quote of
        /// either kind: "img src=\"a.png\" alt=x&gt;" with "src=" gives "a.png". When no closing
        /// quote is found, Substring throws, the exception is logged and an empty string is
        /// returned.
        /// </summary>
        public string GetAttributeValue(string element, string attribute)
        {
            string value = string.Empty;

            try
            {
                string ele = element.ToLower();
                int valueBeginIndex = -1;
                int valueLastIndex = -1;

                for (int i = ele.IndexOf(attribute) + attribute.Length; i < element.Length; i++)
                {
                    if (element[i] == '"' || element[i] == '\'')
                    {
                        if (valueBeginIndex == -1)
                        {
                            valueBeginIndex = i + 1;
                        }
                        else
                        {
                            valueLastIndex = i;
                            break;
                        }
                    }
                }

                value = element.Substring(valueBeginIndex, valueLastIndex - valueBeginIndex);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("exception: " + ex.Message, "GetAttributeValue");
            }

            return value;
        }

        /// <summary>
        /// WinForms Clipboard.SetDataObject with copy true keeps the data on the clipboard after
        /// the process exits; retries use ClipboardRetryTimes and ClipboardRetryDelay. Any
        /// exception is logged and reported as false.
        /// </summary>
        private bool SetClipboardDataObject(DataObject dataObject)
        {
            try
            {
                global::System.Windows.Forms.Clipboard.SetDataObject(dataObject, true, this.ClipboardRetryTimes, this.ClipboardRetryDelay);
            }

            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message, "SetClipboardDataObject");
                LogManager.Instance.Write(ex.StackTrace ?? "", "SetClipboardDataObject");

                return false;
            }

            return true;
        }

        private void EnqueueClipboard(ClipboardData clipboardData)
        {
            lock (_lock)
            {
                _clipboardQueue.Enqueue(clipboardData, false);
                LogManager.Instance.Write(String.Format("Count : {0}", _clipboardQueue.Count), "EnqueueClipboard");
            }
        }

        private ClipboardData DequeueClipboard()
        {
            LogManager.Instance.Write("", "DequeueClipboard");

            lock (_lock)
            {
                // The logged count is the size after this dequeue: three items log 2, and an empty
                // queue logs 0.
                int count = _clipboardQueue.Count > 0 ? _clipboardQueue.Count - 1 : 0;
                LogManager.Instance.Write(String.Format("Count : {0}", count), "DequeueClipboard");
                return _clipboardQueue.Dequeue();
            }
        }

        private void ClearClipboardQueue()
        {
            lock (_lock)
            {
                _clipboardQueue.Clear();
                LogManager.Instance.Write("", "ClearClipboardQueue");
            }
        }

        private int GetClipboardQueueCount()
        {
            lock (_lock)
            {
                int count = _clipboardQueue.Count;
                LogManager.Instance.Write(String.Format("Count : {0}", count), "GetClipboardQueueCount");
                return count;
            }
        }

        /// <summary>
        /// Connecting, Ready and Sharing hold the queue; any other internal status lets
        /// WaitAndProcessClipboardQueue schedule a drain.
        /// </summary>
        private bool IsConnectingOrSharing()
        {
            return _internalClipboardStatus == ClipboardStatus.Connecting || _internalClipboardStatus == ClipboardStatus.Ready || _internalClipboardStatus == ClipboardStatus.Sharing;
        }

        /// <summary>
        /// The item is queued first; if draining is held, it waits there until OnStart or
        /// ContinueClipboard drains the queue.
        /// </summary>
        public async Task ProcessClipboardData(ClipboardData clipboardData)
        {
            EnqueueClipboard(clipboardData);
            await WaitAndProcessClipboardQueue();
        }

        /// <summary>
        /// A drain is scheduled only when no item is current and the gate is open; each drain
        /// handles at most one item, and the next one is started through ContinueClipboard.
        /// </summary>
        public async Task WaitAndProcessClipboardQueue()
        {
            LogManager.Instance.Write("In", "WaitAndProcessClipboardQueue");

            if (IsPossibleToProcessClipboard())
            {
                await _transmissionTaskQueue.Enqueue(ProcessClipboardQueue);
            }

            LogManager.Instance.Write("Out", "WaitAndProcessClipboardQueue");
        }

        private bool IsPossibleToProcessClipboard()
        {
            return _currentClipboardData == null && IsConnectingOrSharing() == false;
        }

        /// <summary>
        /// Takes one item and marks it current. Sends that finish at once (non-empty text, HTML
        /// without files) return true and continue immediately. Receives and file-carrying sends
        /// leave the item current, so the queue waits until ContinueClipboard runs, as
        /// ClipboardSocketController_Completed does after Sent.
        /// </summary>
        public async Task ProcessClipboardQueue()
        {
            LogManager.Instance.Write("", "ProcessClipboardQueue");
            ClipboardData clipboardData = DequeueClipboard();

            if (clipboardData == null)
            {
                return;
            }

            _currentClipboardData = clipboardData;
            bool canContinue = false;

            if (_currentClipboardData.IsForSending)
            {
                canContinue = await SendClipboard(clipboardData);
            }
            else
            {
                await ReceiveClipboard(clipboardData);
            }

            if (canContinue)
            {
                await ContinueClipboard();
            }
        }

        /// <summary>
        /// Clears the current item and the internal gate, then starts the next drain without
        /// waiting for it when items remain.
        /// </summary>
        public async Task ContinueClipboard()
        {
            LogManager.Instance.Write("", "ContinueClipboard");
            ResetCurrentClipboard();

            if (GetClipboardQueueCount() > 0)
            {
                WaitAndProcessClipboardQueue();
            }
        }

        private void ResetCurrentClipboard()
        {
            _internalClipboardStatus = ClipboardStatus.None;
            _currentClipboardData = null;
        }

        #region Send/Receive

        /// <summary>
        /// Returns true only when the whole send ended here: text with a non-empty string, or HTML
        /// without files. HTML with files and images with files send the command with the file list
        /// and start a file transfer, returning false; an empty string or missing files send
        /// nothing and return false.
        /// </summary>
        private async Task<bool> SendClipboard(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("In", "SendClipboard");
            bool finished = false;

            switch ((ClipboardType)clipboardData.Type) //txt
            {
                case ClipboardType.Text:
                    {
                        if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                        {
                            await ClipdataSyncCommand.Send((ClipboardType)clipboardData.Type, clipboardData.ClipboardString);
                            await ReportClipboardSent();
                            finished = true;
                        }
                    }
                    break;

                case ClipboardType.HTML:
                    {
                        if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                        {
                            // The string sent is the HTML fragment, not the full clipboard HTML
                            // format read from the clipboard.
                            clipboardData.ClipboardString = GetHTMLFragment(clipboardData.ClipboardString);

                            if (clipboardData.FileList?.Count > 0)
                            {
                                await ClipdataSyncCommand.Send((ClipboardType)clipboardData.Type, clipboardData.ClipboardString, clipboardData.FileList);
                                await ReadyFileTransfer(clipboardData);
                            }
                            else
                            {
                                await ClipdataSyncCommand.Send((ClipboardType)clipboardData.Type, clipboardData.ClipboardString);
                                await ReportClipboardSent();
                                finished = true;
                            }
                        }
                    }
                    break;

                case ClipboardType.Image:
                    {
                        if (clipboardData.FileList?.Count > 0)
                        {
                            await ClipdataSyncCommand.Send((ClipboardType)clipboardData.Type, clipboardData.ClipboardString, clipboardData.FileList);
                            await ReadyFileTransfer(clipboardData);
                        }
                    }
                    break;
            }

            LogManager.Instance.Write("Out", "SendClipboard");
            return finished;
        }

        /// <summary>
        /// Cuts the text down to what lies between the fragment markers, wraps it in the HTML
        /// format again and extracts the fragment; if that gives nothing, the fragment is taken
        /// from the original text instead.
        /// </summary>
        private string GetHTMLFragment(string clipboardHtml)
        {
            var formattedHtml = HtmlFormatHelper.CreateHtmlFormat(GetFragmentTagRemovedHTML(clipboardHtml));
            LogManager.Instance.Write("formattedHtml : " + formattedHtml, "GetHTMLFragment");

            var fragmentString = HtmlFormatHelper.GetStaticFragment(formattedHtml);

            if (string.IsNullOrEmpty(fragmentString))
            {
                return HtmlFormatHelper.GetStaticFragment(clipboardHtml);
            }

            return fragmentString;
        }

        /// <summary>
        /// Example:
        /// "...&lt;body&gt;&lt;!--StartFragment--&gt;&lt;b&gt;x&lt;/b&gt;&lt;!--EndFragment--&gt;&lt;/body&gt;..."
        /// becomes "&lt;b&gt;x&lt;/b&gt;"; the start cut runs first, then the end cut, then Trim.
        /// </summary>
        private string GetFragmentTagRemovedHTML(string html)
        {
            html = GetStartFragmentTagRemovedHTML(html);
            html = GetEndFragmentTagRemovedHTML(html);

            return html.Trim();
        }

        /// <summary>
        /// Drops everything up to and including the first marker variant found, in list order; text
        /// without any variant comes back unchanged.
        /// </summary>
        private string GetStartFragmentTagRemovedHTML(string html)
        {
            foreach (string TargetFragmentTag in StartFragmentTags)
            {
                int TargetFragmentIndex = html.IndexOf(TargetFragmentTag);
                if (TargetFragmentIndex != -1)
                {
                    html = html.Remove(0, TargetFragmentIndex + TargetFragmentTag.Length);
                    break;
                }
            }

            return html;
        }

        /// <summary>
        /// Drops the first marker variant found together with everything after it; text without any
        /// variant comes back unchanged.
        /// </summary>
        private string GetEndFragmentTagRemovedHTML(string html)
        {
            foreach (string TargetFragmentTag in EndFragmentTags)
            {
                int TargetFragmentIndex = html.IndexOf(TargetFragmentTag);

                if (TargetFragmentIndex != -1)
                {
                    html = html.Remove(TargetFragmentIndex, html.Length - TargetFragmentIndex);
                    break;
                }
            }

            return html;
        }

        /// <summary>
        /// Non-empty text, and HTML without files, raise a deregistration request carrying the item
        /// itself. HTML with files and images with files start a file transfer instead; on
        /// Received, the socket's Completed event raises the request with data built from the
        /// event.
        /// </summary>
        public async Task ReceiveClipboard(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("In", "ReceiveClipboard");
            switch ((ClipboardType)clipboardData.Type)
            {
                case ClipboardType.Text:
                    {
                        if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                        {
                            DeregisterClipboardChangedEvent(clipboardData);
                        }
                    }

                    break;

                case ClipboardType.HTML:
                    {
                        if (!string.IsNullOrEmpty(clipboardData.ClipboardString))
                        {
                            if (clipboardData.FileList?.Count > 0)
                            {
                                await ReadyFileTransfer(clipboardData);
                            }
                            else
                            {
                                DeregisterClipboardChangedEvent(clipboardData);
                            }
                        }
                    }

                    break;

                case ClipboardType.Image:
                    {
                        if (clipboardData.FileList?.Count > 0)
                        {
                            await ReadyFileTransfer(clipboardData);
                        }

                        break;
                    }
            }

            LogManager.Instance.Write("Out", "ReceiveClipboard");
        }

        /// <summary>
        /// Sharing is set, and the transfer started, only while the socket is connected; otherwise
        /// the item stays current and nothing is transferred.
        /// </summary>
        private async Task ReadyFileTransfer(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("In", "ReadyFileTransfer");

            if (ClipboardSocketController.Instance.IsConnected())
            {
                _internalClipboardStatus = ClipboardStatus.Sharing;
                await TransferFile(clipboardData);
            }

            else
            {
                LogManager.Instance.Write("Socket disconnected", "ReadyFileTransfer");
            }

            LogManager.Instance.Write("Out", "ReadyFileTransfer");
        }

        /// <summary>
        /// IsForSending picks the direction: true sends the files to the peer, false receives them.
        /// </summary>
        private async Task TransferFile(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("", "TransferFile");

            if (clipboardData.IsForSending)
            {
                await SendFile(clipboardData);
            }

            else
            {
                await ReceiveFile(clipboardData);
            }
        }

        /// <summary>
        /// The companion device list is read, the entry whose DeviceId matches the authenticated
        /// device gets its IsClipboardOn setting, and the whole list is saved back; without a match
        /// nothing is saved.
        /// </summary>
        private void UpdateCompanionDeviceClipboardStatus(bool isClipboardOn)
        {
            var companionDevices = RegistrationManager.FindCompanionDevices();
            var currentDevice = companionDevices.FirstOrDefault(x => x.DeviceId == AuthenticationLocalSettings.AuthenticatedDevice?.DeviceId);

            if (currentDevice != null)
            {
                currentDevice.Settings.IsClipboardOn = isClipboardOn;
                AuthenticationLocalSettings.AppCompanionDevices = companionDevices;
                LogManager.Instance.Write(string.Format("{0} IsClipboardOn changed to {1}", currentDevice.DeviceFriendlyName, isClipboardOn), "UpdateCompanionDeviceClipboardStatus");
            }
        }

        #endregion Send/Receive
    }
}
