/*
 * Synchronizes the Windows clipboard with a paired device over a socket, reached either through
 * Wi-Fi Direct or through the address of the authenticated device, depending on settings.
 * StartClipboard subscribes to connector and socket events, sends a sync-on command and opens a
 * listener. Once the socket reports Connected, local reads flow from GetClipboardData through the
 * private DataReturned event into SendClipboardData, which sends ClipdataSyncCommand messages and,
 * for images or HTML with files, queues ClipboardSocketController.SendFile. Data from the peer
 * arrives through ProcessReceivedClipboardData and the socket's Completed event, and
 * WaitAndSetClipboard writes it. Start, stop, get, set and file sends all go through one shared
 * TaskQueue, and _previousClipboardString is shared by reads and writes so that a value just
 * written or just sent is reported as a duplicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.UI.Notifications;

using Quavilor.Foundation.Diagnostics;
using Quavilor.Toast;
using Quavilor.Threading;
using Quavilor.Storage;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Toast;
using Windows.ApplicationModel.DataTransfer;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.Resources;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Holds connection state and clipboard state for the process. Instance returns one shared
    /// object, but the constructor is public, so other instances can still be created and each
    /// would have its own queue and flags.
    /// </summary>
    public class ClipboardManager
    {
        /// <summary>
        /// Created on the first read of Instance and then returned on every later read.
        /// </summary>
        private static ClipboardManager _instance = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// Last status stored by OnStatusChanged when its isStatusChange argument is true.
        /// StopClipboard sets it back to None as its final step.
        /// </summary>
        private ClipboardStatus _clipboardStatus;
        public ClipboardStatus ClipboardStatus
        {
            get { return _clipboardStatus; }
            set { _clipboardStatus = value; }
        }

        /// <summary>
        /// Set at the start of StartClipboard and cleared when the socket connects or Reset runs.
        /// Together with _isClipboardOn, it makes a second StartClipboard return at once.
        /// </summary>
        private bool _isClipboardTurningOn;
        public bool IsClipboardTurningOn
        {
            get { return _isClipboardTurningOn; }
            set { _isClipboardTurningOn = value; }
        }

        /// <summary>
        /// True only between a socket connection and the next Reset. WaitAndGetClipboard and
        /// WaitAndSetClipboard do nothing while it is false.
        /// </summary>
        private bool _isClipboardOn;
        public bool IsClipboardOn
        {
            get { return _isClipboardOn; }
            set { _isClipboardOn = value; }
        }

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

        /// <summary>
        /// One queue, constructed with 1, is shared by the start, stop, get, set and file-send
        /// entry points, so all of their work is sequenced through it.
        /// </summary>
        private TaskQueue _taskQueue = new TaskQueue(1);

        public ClipboardManager()
        {
        }

        private bool _isSettingClipboard = false;
        /// <summary>
        /// Last clipboard string that was read and sent, or written from the peer.
        /// IsDuplicatedString compares against it, and an empty value turns that check off for the
        /// next read.
        /// </summary>
        private string _previousClipboardString = "";

        /// <summary>
        /// Raised by GetClipboardData with each new local clipboard value. Its handler is attached
        /// when the socket connects and removed in Reset, so reads made while disconnected go
        /// nowhere.
        /// </summary>
        private event EventHandler<ClipboardData> DataReturned;

        /// <summary>
        /// Carries the ClipboardStatus value cast to int. It is raised on a thread-pool thread by
        /// OnStatusChanged.
        /// </summary>
        public event EventHandler<int> StatusChanged;
        /// <summary>
        /// Carries a ClipboardData whose EventRequestType is either Register or Deregister. It is
        /// always raised on a fresh STA background thread.
        /// </summary>
        public event EventHandler<ClipboardData> ClipboardChangedEventRequested;

        #region Start Clipboard
        /// <summary>
        /// Begins a sync session. If the transport is already up, it sends the sync-on command and
        /// opens the socket listener. For Wi-Fi Direct that is not yet linked, it only sends the
        /// command and leaves WiFiDirectConnector_Connected to open the listener. The session
        /// counts as on only after ClipboardSocketController_Connected runs.
        /// </summary>
        public async Task StartClipboard()
        {
            LogManager.Instance.Write("", "StartClipboard");

            // A start already in progress or a running session makes this call a no-op. It raises
            // no status in that case.
            if (_isClipboardTurningOn || _isClipboardOn)
            {
                return;
            }

            _isClipboardTurningOn = true;
            OnStatusChanged(ClipboardStatus.Connecting);

            bool isConnected = false;
            string localHostName = string.Empty;

            if (ValnoRiaSettings.ValnoRiaConnectionType == ConnectionType.WiFiDirect)
            {
                // Handlers are removed before being added, so repeated starts never attach a
                // second copy of any handler.
                WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;

                WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnector_StatusChanged;

                // For Wi-Fi Direct, the link state and host name come from the connector. For
                // other connection types, the link is assumed up and the host name is the
                // authenticated device's local address, or empty when no device is authenticated.
                isConnected = WiFiDirectConnector.Instance.IsConnected();
                localHostName = WiFiDirectConnector.Instance.LocalHostName;
            }
            else
            {
                isConnected = true;
                if (AuthenticationLocalSettings.AuthenticatedDevice != null)
                {
                    localHostName = AuthenticationLocalSettings.AuthenticatedDevice.LocalAddress;
                }
            }

            if (isConnected)
            {
                // An open socket means the session can be marked on immediately, with no sync
                // command and no new listener.
                if (ClipboardSocketController.Instance.IsConnected())
                {
                    _isClipboardTurningOn = false;
                    _isClipboardOn = true;
                    OnStatusChanged(ClipboardStatus.Connected);
                    return;
                }

                OnStatusChanged(ClipboardStatus.Ready);

                // The true argument asks the peer to turn sync on. This happens before the socket
                // handlers are wired and the listener is opened.
                await ClipdataSyncCommand.Send(true);
                await Task.Delay(500);

                ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
                ClipboardSocketController.Instance.ConnectionFailed -= ClipboardSocketController_ConnectionFailed;
                ClipboardSocketController.Instance.Completed -= ClipboardSocketController_Completed;

                ClipboardSocketController.Instance.Connected += ClipboardSocketController_Connected;
                ClipboardSocketController.Instance.ConnectionFailed += ClipboardSocketController_ConnectionFailed;
                ClipboardSocketController.Instance.Completed += ClipboardSocketController_Completed;

                // The listener task is not awaited here. Its outcome reaches this class only
                // through the Connected or ConnectionFailed handlers wired just above.
                ClipboardSocketController.Instance.OpenSocketListener(localHostName);
                return;
            }

            // Reached only for Wi-Fi Direct with no link yet. _isClipboardTurningOn stays true
            // until the connector's Connected event opens the listener, or until a disconnect
            // stops the session.
            await ClipdataSyncCommand.Send(true);
        }

        /// <summary>
        /// Queues StartClipboard so that it does not overlap with a stop, get, set or file send
        /// already queued.
        /// </summary>
        public async Task WaitAndStartClipboard()
        {
            LogManager.Instance.Write("In", "WaitAndStartClipboard");

            await _taskQueue.Enqueue(() =>
            {
                return this.StartClipboard();
            });

            LogManager.Instance.Write("Out", "WaitAndStartClipboard");
        }

        /// <summary>
        /// Detaches all three socket handlers and then closes the connection. StopClipboard calls
        /// it first in every case, even when no session was on.
        /// </summary>
        private async Task FinishClipboardSocketController()
        {
            ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
            ClipboardSocketController.Instance.ConnectionFailed -= ClipboardSocketController_ConnectionFailed;
            ClipboardSocketController.Instance.Completed -= ClipboardSocketController_Completed;

            await ClipboardSocketController.Instance.CloseConnection();
        }
        #endregion

        #region Stop Clipboard
        /// <summary>
        /// Defaults the reason to None, unlike StopClipboard's default. The reason is always passed
        /// through explicitly, so callers that omit it stop with None.
        /// </summary>
        public async Task WaitAndStopClipboard(bool needWiFiDirectDeinitialize, ClipboardStatus status = ClipboardStatus.Closed, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("In", "WaitAndStopClipboard");

            await _taskQueue.Enqueue(() =>
            {
                return this.StopClipboard(needWiFiDirectDeinitialize, status, reason);
            });

            LogManager.Instance.Write("Out", "WaitAndStopClipboard");
        }

        /// <summary>
        /// Closes the socket, then handles two cases. If a session was starting or on, it resets
        /// state, tells the peer sync is off, settles the Wi-Fi Direct link and reports the given
        /// status. Otherwise it only resets state and detaches the connector handlers, sending
        /// nothing and reporting no status.
        /// </summary>
        public async Task StopClipboard(bool needWiFiDirectDeinitialize, ClipboardStatus status = ClipboardStatus.Closed, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.ClipboardFinished)
        {
            LogManager.Instance.Write("");
            await FinishClipboardSocketController();

            if (_isClipboardTurningOn || _isClipboardOn)
            {
                // Reset runs before the sync-off command. It clears the flags and sends a
                // deregister request, so local reads stop before the peer is told.
                Reset();
                await ClipdataSyncCommand.Send(false);

                if(ValnoRiaSettings.ValnoRiaConnectionType == ConnectionType.WiFiDirect)
                {
                    // The Wi-Fi Direct link is torn down when the notification session stopped or
                    // deinitialization was requested. It is kept when the ValnoRia process is
                    // running or a file share is in progress.
                    if(reason == WiFiDirectDisconnectReason.NotificationSessionStopped)
                    {
                        // Example: a NotificationSessionStopped reason always deinitializes with
                        // that reason. The next branch only detaches handlers while a process
                        // named ValnoRia runs or a file share is active, even when
                        // needWiFiDirectDeinitialize is true.
                        await FinishWiFiDirectConnector(true, reason);
                    }    
                    else if (Quavilor.Foundation.Diagnostics.Processes.IsRunningProcess("ValnoRia") || ShareManager.Instance.IsFileSharing)
                    {
                        await FinishWiFiDirectConnector();
                    }
                    else if(!needWiFiDirectDeinitialize)
                    {
                        await FinishWiFiDirectConnector();
                    }
                    else
                    {
                        await FinishWiFiDirectConnector(true, reason);
                    }
                }
                // isStatusChange is false, so listeners receive the status but _clipboardStatus is
                // left as it was. The line below then sets it to None.
                OnStatusChanged(status, false);
            }
            else
            {
                Reset();

                if(ValnoRiaSettings.ValnoRiaConnectionType == ConnectionType.WiFiDirect)
                {
                    await FinishWiFiDirectConnector();
                }                
            }

            _clipboardStatus = ClipboardStatus.None;
        }

        /// <summary>
        /// Always detaches the three connector handlers. It calls Deinitialize, passing the reason,
        /// only when needDeinitialize is true.
        /// </summary>
        private async Task FinishWiFiDirectConnector(bool needDeinitialize = false, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.ClipboardFinished)
        {
            LogManager.Instance.Write(string.Format("needDeinitialize : {0}", needDeinitialize));

            WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;

            if (needDeinitialize)
            {
                LogManager.Instance.Write(string.Format("reason : {0}", reason));
                await WiFiDirectConnector.Instance.Deinitialize(reason);
            }
        }
        #endregion

        #region WiFiDirectConnector Event Handler
        /// <summary>
        /// Completes the deferred start path: once the Wi-Fi Direct link is up, it reports Ready,
        /// rewires the socket handlers without duplicates and opens the listener on the host name
        /// the connector supplies.
        /// </summary>
        private async void WiFiDirectConnector_Connected(object sender, string localHostName)
        {
            LogManager.Instance.Write("");
            OnStatusChanged(ClipboardStatus.Ready);

            ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
            ClipboardSocketController.Instance.ConnectionFailed -= ClipboardSocketController_ConnectionFailed;
            ClipboardSocketController.Instance.Completed -= ClipboardSocketController_Completed;

            ClipboardSocketController.Instance.Connected += ClipboardSocketController_Connected;
            ClipboardSocketController.Instance.ConnectionFailed += ClipboardSocketController_ConnectionFailed;
            ClipboardSocketController.Instance.Completed += ClipboardSocketController_Completed;

            await ClipboardSocketController.Instance.OpenSocketListener(localHostName);
        }

        /// <summary>
        /// Every disconnect stops the session with deinitialization requested. Only the status
        /// differs: FailedTurnOnWiFiFromPhone for that reason, and Failed for all others.
        /// </summary>
        private async void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectReason reason)
        {
            LogManager.Instance.Write("");

            if(reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
            {
                await WaitAndStopClipboard(true, ClipboardStatus.FailedTurnOnWiFiFromPhone, reason);
            }
            else
            {
                await WaitAndStopClipboard(true, ClipboardStatus.Failed, reason);
            }            
        }

        /// <summary>
        /// Only logs; status changes of the connector do not change clipboard state.
        /// </summary>
        private void WiFiDirectConnector_StatusChanged(object sender, WiFiDirectStatus status)
        {
            LogManager.Instance.Write("");
        }
        #endregion

        #region ClipboardSocketController Event Handler
        /// <summary>
        /// Marks the session on. Clearing _previousClipboardString first ensures the first read
        /// after connecting is never treated as a duplicate. Only the Connected handler is
        /// detached, while ConnectionFailed and Completed stay wired until
        /// FinishClipboardSocketController runs.
        /// </summary>
        private void ClipboardSocketController_Connected(object sender, EventArgs e)
        {
            LogManager.Instance.Write("");

            _previousClipboardString = "";

            ClipboardSocketController.Instance.Connected -= ClipboardSocketController_Connected;
            _isClipboardTurningOn = false;
            _isClipboardOn = true;

            DataReturned -= ClipboardManager_DataReturned;
            DataReturned += ClipboardManager_DataReturned;

            // A fresh, empty ClipboardData is sent as a register request, so listeners can start
            // watching the local clipboard.
            ClipboardData clipboardData = new ClipboardData();
            RegisterClipboardChangedEvent(clipboardData);
            OnStatusChanged(ClipboardStatus.Connected);
        }

        /// <summary>
        /// Stops the session through the queue with deinitialization requested and status Failed.
        /// The reason falls back to WaitAndStopClipboard's default of None.
        /// </summary>
        private async void ClipboardSocketController_ConnectionFailed(object sender, EventArgs e)
        {
            LogManager.Instance.Write("");
            await WaitAndStopClipboard(true, ClipboardStatus.Failed);
        }

        /// <summary>
        /// Reacts to the end of a socket file transfer. Received builds a ClipboardData from the
        /// transferred text, files and type, and passes it out as a deregister request. Sent shows
        /// the copied toast. Any other status is ignored.
        /// </summary>
        private async void ClipboardSocketController_Completed(object sender, SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("");
            FileShareStatus status = args.LastFileShareStatus;

            if (status == FileShareStatus.Received)
            {
                string transformedHtml = args.ClipboardStrings;

                ClipboardData clipboardData = new ClipboardData();
                clipboardData.clipboardString = args.ClipboardStrings;
                clipboardData.fileList = args.FileList;
                clipboardData.Type = (int)args.ClipboardShareType;

                if (!string.IsNullOrEmpty(transformedHtml))
                {
                    clipboardData.clipboardString = transformedHtml;
                }

                DeregisterClipboardChangedEvent(clipboardData);
            }
            else if (status == FileShareStatus.Sent)
            {
                await ShowClipboardToast();
            }
        }
        #endregion

        #region Clipboard Data Handler
        /// <summary>
        /// Moves the send onto the thread pool, so the thread that raised DataReturned, which is
        /// the STA thread running GetClipboardData, returns without waiting for network work.
        /// </summary>
        private void ClipboardManager_DataReturned(object sender, ClipboardData clipboardData)
        {
            Task.Run(() =>
            {
                LogManager.Instance.Write("");
                SendClipboardData(clipboardData);
                return;
            });
        }
        
        /// <summary>
        /// Clears the duplicate check, unhooks DataReturned, sends an empty deregister request and
        /// clears the flags. It is used by both branches of StopClipboard.
        /// </summary>
        private void Reset()
        {
            _previousClipboardString = "";
            DataReturned -= ClipboardManager_DataReturned;
            ClipboardData clipboardData = new ClipboardData();
            this.DeregisterClipboardChangedEvent(clipboardData);

            _isSettingClipboard = false;
            _isClipboardTurningOn = false;
            _isClipboardOn = false;
        }

        /// <summary>
        /// Sends one local clipboard value to the peer according to its type. Text and HTML without
        /// files send the string and show a toast. HTML with files and Image send the string and
        /// the file list, then queue the transfer, and the toast comes later from the Completed
        /// handler's Sent case. Empty strings, Image without files and unknown types send nothing.
        /// </summary>
        public async void SendClipboardData(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("");
            ClipboardType type = (ClipboardType)clipboardData.Type;
            switch (type)
            {
                case ClipboardType.Text:
                    if (!string.IsNullOrEmpty(clipboardData.clipboardString))
                    {
                        await ClipdataSyncCommand.Send(type, clipboardData.clipboardString);
                        await ShowClipboardToast();
                    }
                    break;
                case ClipboardType.HTML:
                    if (!string.IsNullOrEmpty(clipboardData.clipboardString))
                    {
                        // The HTML is reduced by HtmlFormatHelper.GetStaticFragment before
                        // sending. The reduced text replaces the string on the passed object.
                        clipboardData.clipboardString = HtmlFormatHelper.GetStaticFragment(clipboardData.clipboardString);
                        if (clipboardData.fileList != null)
                        {
                            await ClipdataSyncCommand.Send(type, clipboardData.clipboardString, clipboardData.fileList);
                            // The command announcing the files goes out before the files
                            // themselves, which wait their turn on the shared queue.
                            await WaitAndSendFile(clipboardData.fileList);
                        }
                        else
                        {
                            await ClipdataSyncCommand.Send(type, clipboardData.clipboardString);
                            await ShowClipboardToast();
                        }
                    }
                    break;
                case ClipboardType.Image:
                    if (clipboardData.fileList != null)
                    {
                        await ClipdataSyncCommand.Send(type, clipboardData.clipboardString, clipboardData.fileList);
                        await WaitAndSendFile(clipboardData.fileList);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Puts SendFile on the shared queue, so a transfer never starts while a start, stop, get
        /// or set queued ahead of it is still pending.
        /// </summary>
        private async Task WaitAndSendFile(List<FileDataContract> fileList)
        {
            LogManager.Instance.Write("In");

            await _taskQueue.Enqueue(() =>
            {
                return ClipboardSocketController.Instance.SendFile(fileList);
            });

            LogManager.Instance.Write("Out");
        }
        #endregion

        /// <summary>
        /// Runs on the thread pool, so the caller returns before listeners are told. Immediately
        /// after this call, _clipboardStatus may still hold the previous value.
        /// </summary>
        private void OnStatusChanged(ClipboardStatus status, bool isStatusChange = true)
        {
            Task.Run(() =>
            {
                if(isStatusChange)
                {
                    _clipboardStatus = status;
                }
                this.StatusChanged?.Invoke(this, (int)status);
                return;
            });
        }

        /// <summary>
        /// Shows the clipboard toast unless the user setting blocks it. The toast is removed from
        /// the notification history about three seconds later, and a failed removal is only logged.
        /// </summary>
        public async Task ShowClipboardToast()
        {
            if (NotificationLocalSettings.IsBlockClipboardToast == false)
            {
                LogManager.Instance.Write("");
                string group = "Clipboard";
                // A new GUID tag per toast means the delayed removal targets this toast alone,
                // even when several are shown close together.
                string tag = Guid.NewGuid().ToString();
                ShowToastNotification.ShowToast(BuildClipboardToastXml(), group, tag, null, false);

                // Not awaited, so this method returns right after showing the toast, and the
                // three-second wait does not hold up the shared queue.
                Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    try
                    {
                        ToastNotificationManager.History.Remove(tag, group);
                        LogManager.Instance.Write("Clipboard Toast Removed");
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Write("Exception : " + e.Message);
                        LogManager.Instance.Write(e.StackTrace);
                    }
                });
            }
            else
            {
                LogManager.Instance.Write("Clipboard Toast is Blocked");
            }
        }

        /// <summary>
        /// Builds a short toast from localized resources: title, one body line, a block action and
        /// the app-logo icon. It is launched in the foreground with Category=Clipboard.
        /// </summary>
        private string BuildClipboardToastXml()
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            ToastData toastData = new ToastData();
            toastData.Duration = DurationOption.Short;
            toastData.LaunchType = ActivationTypeOption.Foreground;
            toastData.LaunchArgs = "Category=Clipboard";

            toastData.TitleText = loader.GetString("DisplayName");
            string copiedClipboardString = loader.GetString("VALNORIA_COPIED_TO_CLIPBOARD");            
            toastData.BodyStrings.Add(copiedClipboardString);

            ToastAction toastAction = new ToastAction();
            toastAction.Content = loader.GetString("VALNORIA_BLOCK_NOTIFICATIONS");
            // The block action is handled in the background when a reply task is available, and
            // otherwise it brings the app to the foreground.
            if (ToastReply.IsReplyTaskAvailable())
            {
                toastAction.ActionType = ActivationTypeOption.Background;
            }
            else
            {
                toastAction.ActionType = ActivationTypeOption.Foreground;
            }
            // Example: the action arguments become "Category=Clipboard;Action=Block".
            toastAction.ActionArgs = toastData.LaunchArgs + ";Action=Block";
            toastData.Actions.Add(toastAction);

            ToastImage toastImage = new ToastImage();
            toastImage.Placement = ToastImage.PlacementOption.AppLogo;
            toastImage.Source = NotificationData.ClipboardToastIconPath;
            toastData.Images.Add(toastImage);

            return toastData.GetToastXmlString();
        }

        /// <summary>
        /// Marks the data as a register request and raises ClipboardChangedEventRequested on a new
        /// thread. The thread is STA, as the WPF clipboard requires. It is a background thread, so
        /// it never keeps the process alive.
        /// </summary>
        private void RegisterClipboardChangedEvent(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("");
            clipboardData.EventRequestType = (int)ClipboardEventRequestType.Register;
            Thread clipboardThread = new Thread(() =>
            {
                OnClipboardChangedEventRequested(clipboardData);
                return;
            });
            clipboardThread.IsBackground = true;
            clipboardThread.SetApartmentState(ApartmentState.STA);
            clipboardThread.Start();
        }

        /// <summary>
        /// Same as RegisterClipboardChangedEvent, but the request type is Deregister. Peer data
        /// reaches listeners this way, through the clipboard data it carries.
        /// </summary>
        private void DeregisterClipboardChangedEvent(ClipboardData clipboardData)
        {
            LogManager.Instance.Write("");
            clipboardData.EventRequestType = (int)ClipboardEventRequestType.Deregister;
            Thread clipboardThread = new Thread(() =>
            {
                OnClipboardChangedEventRequested(clipboardData);
                return;
            });
            clipboardThread.IsBackground = true;
            clipboardThread.SetApartmentState(ApartmentState.STA);
            clipboardThread.Start();
        }

        private void OnClipboardChangedEventRequested(ClipboardData clipboardData)
        {
            this.ClipboardChangedEventRequested?.Invoke(this, clipboardData);
        }

        /// <summary>
        /// Saves the image as a JPEG named from the current tick count in the clipboard subfolder
        /// of LocalFolder, then wraps it in a one-entry list. An encoding or write failure is only
        /// logged, and a list with that one entry is still returned; its path stays empty when the
        /// failure happens before the path is built.
        /// </summary>
        private List<FileDataContract> GetSendingFileList(BitmapSource image)
        {
            LogManager.Instance.Write("");
            string tempFolder = FlowFolders.LocalFolder + "\\clipboard";

            string fileName = string.Format("Clipboard_{0}.jpg", DateTime.Now.Ticks);
            string filePath = string.Empty;

            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                BitmapFrame frame = BitmapFrame.Create(image);
                encoder.Frames.Add(frame);

                try
                {
                    filePath = Path.Combine(tempFolder, fileName);
                    fileName = Path.GetFileName(filePath);
                    using (FileStream stream = new FileStream(filePath, FileMode.Create))
                    {
                        encoder.Save(stream);
                    }
                    LogManager.Instance.Write("Receive File Name : " + fileName);
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Wrong file name!!! Exception : " + e.Message);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }

            var list = new List<FileDataContract>();
            var data = new FileDataContract();
            data.FileName = fileName;
            data.FilePath = filePath;
            data.FileSize = FileManager.GetFileSize(filePath);

            list.Add(data);
            return list;
        }

        /// <summary>
        /// Reserves a unique file in the clipboard folder by creating an empty file, then returns
        /// the reserved name. If that fails, it retries with the tick count plus the original
        /// extension. Example: a name "photo" with no dot keeps all of it as the extension, giving
        /// "&lt;ticks&gt;.photo".
        /// </summary>
        private string GetClipboardFileName(string fileName)
        {
            LogManager.Instance.Write("File Name : " + fileName);

            string filePath = string.Empty;            
            string tempFolder = FlowFolders.LocalFolder + "\\clipboard";
            
            try
            {
                LogManager.Instance.Write("Receive File Name : " + fileName);

                filePath = Path.Combine(tempFolder, Path.GetFileName(fileName));
                // The path actually used is whatever FileManager.GetFilePathWithoutDuplication
                // returns, so the returned name can differ from the one passed in.
                filePath = FileManager.GetFilePathWithoutDuplication(filePath, false);

                // The empty using block creates a zero-byte file, or truncates one that exists, so
                // the name is taken before the transfer writes to it.
                using (FileStream stream = new FileStream(filePath, FileMode.Create))
                {
                }

                fileName = Path.GetFileName(filePath);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Wrong file name!!! Exception : " + e.Message);

                try
                {
                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    // Takes the text after the last dot and strips invalid file-name characters.
                    // Example: "a.png" yields "png".
                    string extension = new string(fileName.Split('.').Last().Where(c => !invalidChars.Contains(c)).ToArray());
                    fileName = DateTime.Now.Ticks.ToString() + "." + extension;

                    filePath = Path.Combine(tempFolder, fileName);
                    filePath = FileManager.GetFilePathWithoutDuplication(filePath, false);

                    using (FileStream stream = new FileStream(filePath, FileMode.Create))
                    {
                    }
                    
                    fileName = Path.GetFileName(filePath);
                }
                catch (Exception e2)
                {
                    LogManager.Instance.Write("Wrong file name!!! (Ticks) Exception : " + e2.Message);
                }
            }

            if (!string.IsNullOrEmpty(filePath))
            {
                LogManager.Instance.Write("Real File Name : " + fileName);
            }
            else
            {
                LogManager.Instance.Write("Real File Name(2) : " + fileName);
            }
            // When both attempts fail, this is the last name assigned: the input name, or the
            // tick-based name if the fallback got that far.
            return fileName;
        }

        /// <summary>
        /// Does nothing while no session is on. Otherwise it queues a read of the local clipboard.
        /// </summary>
        public async Task WaitAndGetClipboard()
        {
            if (_isClipboardOn)
            {
                await _taskQueue.Enqueue(() =>
                {
                    return GetClipboard();
                });
            }
        }

        /// <summary>
        /// Ignored while no session is on, so peer data is not written before connecting or after
        /// stopping.
        /// </summary>
        public async Task WaitAndSetClipboard(ClipboardData clipboardData)
        {
            if (_isClipboardOn)
            {
                await _taskQueue.Enqueue(() =>
                {
                    return SetClipboard(clipboardData);
                });
            }
        }

        #region Get Clipboard
        private async Task GetClipboard()
        {
            await StartSTATask(() => { return GetClipboardData(); });
        }
        #endregion

        #region Set Clipboard
        private async Task SetClipboard(ClipboardData clipboardData)
        {
            await StartSTATask(() => { return SetClipboardData(clipboardData); });
        }
        #endregion

        #region Get Clipboard Data
        /// <summary>
        /// Runs func on a new STA thread and completes with the task func returns, without awaiting
        /// that inner task. GetClipboardData contains no await, and SetClipboardData awaits only
        /// ShowClipboardToast, which has none, so both run to the end on the STA thread. An
        /// exception thrown by func faults the returned task.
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
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// Reads the local clipboard and raises DataReturned at most once per call. Bitmap data
        /// takes precedence: it is sent as HTML or text only when that content is a web link, and
        /// otherwise as an image file. Without a bitmap, HTML is sent along with any local file:
        /// images it references. Plain text comes last. Failures are logged, and nothing is raised
        /// for them.
        /// </summary>
        private async Task GetClipboardData()
        {
            LogManager.Instance.Write("In");

            try
            {
                ClipboardData clipboardData = new ClipboardData();

                System.Windows.IDataObject dataObject = System.Windows.Clipboard.GetDataObject();

                if (dataObject.GetDataPresent(System.Windows.DataFormats.Bitmap))
                {
                    clipboardData.Type = (int)ClipboardType.Image;

                    // If HTML?
                    if (dataObject.GetDataPresent(System.Windows.DataFormats.Html))
                    {
                        try
                        {
                            string htmlString = (string)dataObject.GetData(System.Windows.DataFormats.Html);
                            clipboardData.clipboardString = htmlString;

                            clipboardData.Type = (int)ClipboardType.HTML;

                            if (htmlString.Contains("<img") || htmlString.Contains("<IMG"))
                            {
                                int srcBeginIndex = htmlString.IndexOf("<img");
                                if (srcBeginIndex == -1)
                                {
                                    srcBeginIndex = htmlString.IndexOf("<IMG");
                                }
                                srcBeginIndex = htmlString.IndexOf("src=", srcBeginIndex);
                                int srcEndIndex = htmlString.IndexOf("\"", srcBeginIndex + 5) + 1;

                                string finalSrc = htmlString.Substring(srcBeginIndex, srcEndIndex - srcBeginIndex);

                                if (finalSrc.Substring(5, 4).Equals("http") || finalSrc.Substring(5, 5).Equals("https"))
                                {
                                    if (!IsDuplicatedString(clipboardData.clipboardString))
                                    {
                                        DataReturned?.Invoke(this, clipboardData);
                                    }
                                    // A bitmap whose HTML points at a web image goes out as HTML
                                    // text only, with no JPEG written.
                                    return;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Instance.Write("Exception : " + e.Message);
                        }
                    }
                    // If UnicodeText?
                    else if (dataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText))
                    {
                        try
                        {
                            string unicodeString = (string)dataObject.GetData(System.Windows.DataFormats.UnicodeText, true);
                            clipboardData.clipboardString = unicodeString;
                            clipboardData.Type = (int)ClipboardType.Text;

                            // Web URL
                            if (unicodeString.Contains("http") || unicodeString.Contains("https"))
                            {
                                if (!IsDuplicatedString(clipboardData.clipboardString))
                                {
                                    DataReturned?.Invoke(this, clipboardData);
                                }
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Instance.Write("Exception : " + e.Message);
                        }
                    }
                    // If Text?                   
                    else if (dataObject.GetDataPresent(System.Windows.DataFormats.Text))
                    {
                        try
                        {
                            string string_OEMText = (string)dataObject.GetData(System.Windows.DataFormats.Text, true);
                            clipboardData.clipboardString = string_OEMText;
                            clipboardData.Type = (int)ClipboardType.Text;

                            // Web URL
                            if (string_OEMText.Contains("http") || string_OEMText.Contains("https"))
                            {
                                if (!IsDuplicatedString(clipboardData.clipboardString))
                                {
                                    DataReturned?.Invoke(this, clipboardData);
                                }
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Instance.Write("Exception : " + e.Message);
                        }
                    }

                    // Falling through turns Text into Image, but HTML stays HTML. Example: a
                    // bitmap with HTML that references a local image is sent as HTML, with the
                    // saved JPEG as its file list.
                    if (clipboardData.Type == (int)ClipboardType.Text)
                    {
                        clipboardData.Type = (int)ClipboardType.Image;
                    }
                    BitmapSource bitmapSource = System.Windows.Clipboard.GetImage();
                    List<FileDataContract> list = null;
                    list = GetSendingFileList(bitmapSource);
                    clipboardData.fileList = list;
                    // This path skips IsDuplicatedString, so the same bitmap copied twice is sent
                    // twice.
                    DataReturned?.Invoke(this, clipboardData);
                    return;
                }
                else if (dataObject.GetDataPresent(System.Windows.DataFormats.Html))
                {
                    try
                    {
                        string htmlString = (string)dataObject.GetData(System.Windows.DataFormats.Html);
                        clipboardData.clipboardString = htmlString;
                        clipboardData.Type = (int)ClipboardType.HTML;

                        LogManager.Instance.Write(htmlString);

                        int htmlCount = 0, localFileCount = 0;
                        List<FileDataContract> fileList = null;

                        string attribute = "";
                        // Splitting on '<' leaves each tag at the start of its own piece. Any
                        // piece containing img or IMG, in the tag or in its text, is treated as an
                        // image.
                        var htmlStrings = htmlString.Split('<').ToList();
                        for (int i = 0; i < htmlStrings.Count(); i++)
                        {
                            if (htmlStrings[i].Contains("img") || htmlStrings[i].Contains("IMG"))
                            {
                                LogManager.Instance.Write(htmlStrings[i]);

                                attribute = "src=";
                                // When abs:src= is present, that value is used instead of the
                                // plain src.
                                if (htmlStrings[i].Contains("abs:src="))
                                {
                                    attribute = "abs:src=";
                                }

                                string src = GetAttributeValue(htmlStrings[i], attribute);

                                LogManager.Instance.Write(src);

                                if (!string.IsNullOrEmpty(src))
                                {
                                    if (src.StartsWith("http") || src.StartsWith("https"))
                                    {
                                        htmlCount++;
                                    }
                                    else if (src.StartsWith("file"))
                                    {
                                        try
                                        {
                                            string localFilePath = src.Replace("file:///", "");

                                            if (fileList == null)
                                            {
                                                fileList = new List<FileDataContract>();
                                            }

                                            FileDataContract localFileInfo = new FileDataContract();
                                            localFileInfo.FileName = Path.GetFileName(localFilePath);
                                            localFileInfo.FilePath = localFilePath;
                                            localFileInfo.FileSize = FileManager.GetFileSize(localFilePath);

                                            fileList.Add(localFileInfo);
                                            localFileCount++;
                                        }
                                        catch (Exception e)
                                        {
                                            LogManager.Instance.Write("Failed to add a file - Exception : " + e.Message);
                                            LogManager.Instance.Write(e.StackTrace);
                                        }
                                    }
                                }
                            }
                        }
                        LogManager.Instance.Write(string.Format("Html - Http Count : {0}, Local File Count : {1}", htmlCount, localFileCount));

                        // Duplicates are judged on the raw HTML. A file list is attached only when
                        // at least one file: image was found.
                        if (!IsDuplicatedString(clipboardData.clipboardString))
                        {
                            if (fileList != null)
                            {
                                clipboardData.fileList = fileList;
                            }

                            DataReturned?.Invoke(this, clipboardData);
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Write("Exception : " + e.Message);
                    }
                }
                else
                {
                    // If UnicodeText?
                    if (dataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText))
                    {
                        try
                        {
                            LogManager.Instance.Write("UnicodeText");

                            string unicodeString = (string)dataObject.GetData(System.Windows.DataFormats.UnicodeText, true);
                            clipboardData.clipboardString = unicodeString;
                            clipboardData.Type = (int)ClipboardType.Text;

                            // Plain Unicode text is sent whether or not it contains a link, unlike
                            // the bitmap case above.
                            if (!IsDuplicatedString(clipboardData.clipboardString))
                            {
                                DataReturned?.Invoke(this, clipboardData);
                            }
                            return;
                        }
                        catch (Exception e)
                        {
                            LogManager.Instance.Write("Exception : " + e.Message);
                        }
                    }
                    // If Text?                   
                    else if (dataObject.GetDataPresent(System.Windows.DataFormats.Text))
                    {
                        try
                        {
                            LogManager.Instance.Write("Text");

                            string string_OEMText = (string)dataObject.GetData(System.Windows.DataFormats.Text, true);
                            clipboardData.clipboardString = string_OEMText;
                            clipboardData.Type = (int)ClipboardType.Text;

                            if (!IsDuplicatedString(clipboardData.clipboardString))
                            {
                                DataReturned?.Invoke(this, clipboardData);
                            }
                            return;
                        }
                        catch (Exception e)
                        {
                            LogManager.Instance.Write("Exception : " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
            finally
            {
                LogManager.Instance.Write("Out");
            }
        }

        /// <summary>
        /// Example: reading "abc" twice in a row returns false and then true. An empty stored value
        /// never matches, and each non-duplicate value, including null, replaces the stored one.
        /// </summary>
        private bool IsDuplicatedString(string clipboardString)
        {            
            if (!String.IsNullOrEmpty(_previousClipboardString) && _previousClipboardString == clipboardString)
            {
                LogManager.Instance.Write("Get Same Clipboard String.");
                return true;
            }
            _previousClipboardString = clipboardString;
            return false;
        }
        #endregion

        #region Set Clipboard Data
        /// <summary>
        /// Writes peer data to the local clipboard according to its type, then shows the toast for
        /// every type, including unknown ones. Text registers for change events here, while HTML
        /// and Image do so inside their own writers, and only when they wrote something. Exceptions
        /// are only logged.
        /// </summary>
        private async Task SetClipboardData(ClipboardData clipboardData)
        {
            LogManager.Instance.Write(string.Format("In (Type : {0})", (ClipboardType)clipboardData.Type));
            try
            {
                switch ((ClipboardType)clipboardData.Type)
                {
                    case ClipboardType.Text:
                        ClipboardSetText(clipboardData.clipboardString);
                        RegisterClipboardChangedEvent(clipboardData);
                        break;
                    case ClipboardType.HTML:
                        ClipboardSetHtml(clipboardData);
                        break;
                    case ClipboardType.Image:
                        ClipboardSetImage(clipboardData);
                        break;
                    default:
                        break;
                }

                await Instance.ShowClipboardToast();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
            finally
            {
                LogManager.Instance.Write("Out");
            }
        }

        private void ClipboardSetText(string clipboardString)
        {
            if (!String.IsNullOrEmpty(clipboardString))
            {
                string htmlString = clipboardString;

                // The copy flag leaves the text on the clipboard after this process exits. With
                // autoConvert true, other text formats can also be read from the same data.
                System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, htmlString, true), true);
                // Recording the written text makes the next read of that same text a duplicate, so
                // it is not sent back to the peer.
                _previousClipboardString = clipboardString;
            }
        }

        /// <summary>
        /// Writes received image files from the clipboard folder, looked up by FileName alone. With
        /// several files, it writes the first as a System.Drawing.Image plus HTML with one IMG per
        /// file. With one file, it writes a BitmapImage. An empty list puts an empty DataObject on
        /// the clipboard.
        /// </summary>
        private void ClipboardSetImage(ClipboardData clipboardData)
        {
            if (clipboardData.fileList != null)
            {
                string tempFolder = Path.Combine(FlowFolders.LocalFolder, "clipboard");

                System.Windows.DataObject dataObject = new System.Windows.DataObject();
                if (clipboardData.fileList.Count > 1)
                {
                    string html = "";

                    foreach (FileDataContract item in clipboardData.fileList)
                    {
                        string fileFullPath = Path.Combine(tempFolder, Path.GetFileName(item.FileName));
                        if (clipboardData.fileList.IndexOf(item) == 0)
                        {
                            Image image = Image.FromFile(fileFullPath);
                            System.Windows.DataFormat format = System.Windows.DataFormats.GetDataFormat(typeof(Image).FullName);
                            dataObject.SetData(format.Name, image);
                        }
                        string fileUri = fileFullPath.Replace("\\", "/");
                        html = html + "<IMG SRC=\"file:///" + fileUri + "\" />";
                    }

                    string htmlString = HtmlFormatHelper.CreateHtmlFormat(html);
                    dataObject.SetData(System.Windows.DataFormats.Html, htmlString);
                    LogManager.Instance.Write("htmlstring(Image) : " + htmlString);

                    // The wrapped HTML is remembered for the duplicate check. A single image
                    // clears the stored value instead, so the next read is not suppressed.
                    _previousClipboardString = htmlString;
                }
                else
                {
                    FileDataContract item = clipboardData.fileList.FirstOrDefault();
                    if (item != null)
                    {
                        BitmapImage image = new BitmapImage(new Uri(Path.Combine(tempFolder, Path.GetFileName(item.FileName))));
                        dataObject.SetImage(image);

                        _previousClipboardString = "";
                    }
                }
                System.Windows.Clipboard.SetDataObject(dataObject, true);
                RegisterClipboardChangedEvent(clipboardData);
            }
        }

        /// <summary>
        /// Writes peer HTML as both HTML and plain text. When files came with it, image sources are
        /// rewritten in document order to the local copies. Empty HTML writes nothing and registers
        /// nothing.
        /// </summary>
        private void ClipboardSetHtml(ClipboardData clipboardData)
        {
            if (!string.IsNullOrEmpty(clipboardData.clipboardString))
            {
                string htmlString = clipboardData.clipboardString;

                if (clipboardData.fileList != null && clipboardData.fileList.Count > 0)
                {
                    string tempFolder = Path.Combine(FlowFolders.LocalFolder, "clipboard");

                    int index = 0;
                    string attribute = "";

                    var htmlStrings = htmlString.Split('<').ToList();
                    for (int i = 0; i < htmlStrings.Count(); i++)
                    {
                        // Images after the last file keep their original source.
                        if (index >= clipboardData.fileList.Count)
                        {
                            break;
                        }
                        
                        // Only pieces containing lowercase "img" are considered here, whereas
                        // GetClipboardData also matches IMG.
                        if (htmlStrings[i].Contains("img"))
                        {
                            attribute = "src=";

                            if (htmlStrings[i].Contains("abs:src="))
                            {
                                attribute = "abs:src=";
                            }

                            string src = GetAttributeValue(htmlStrings[i], attribute);

                            if (!string.IsNullOrEmpty(src))
                            {
                                FileDataContract item = clipboardData.fileList[index];
                                string fileFullPath = Path.Combine(tempFolder, Path.GetFileName(item.FileName)).Replace("\\", "/");
                                fileFullPath = "file:///" + fileFullPath;

                                // Replace swaps every occurrence of the old source within that
                                // piece for the file URI.
                                htmlStrings[i] = htmlStrings[i].Replace(src, fileFullPath);
                                index++;
                            }
                        }
                    }
                    // The pieces are rejoined only if at least one source changed. Joining on '<'
                    // restores the original layout.
                    if (index > 0)
                    {
                        htmlString = string.Join("<", htmlStrings.ToArray());
                    }
                }

                string htmlFragment = HtmlFormatHelper.CreateHtmlFormat(htmlString);
                // The lazy pattern removes every tag, including tags that span lines. Example:
                // "<b>hi</b>" becomes "hi".
                string plainString = Regex.Replace(htmlString, "<(.|\\n)*?>", string.Empty);

                System.Windows.DataObject dataObject = new System.Windows.DataObject();
                dataObject.SetData(System.Windows.DataFormats.Html, htmlFragment);
                dataObject.SetData(System.Windows.DataFormats.UnicodeText, plainString);

                LogManager.Instance.Write("htmlstring(HTML) : " + htmlFragment);
                System.Windows.Clipboard.SetDataObject(dataObject, true);
                _previousClipboardString = htmlFragment;
                RegisterClipboardChangedEvent(clipboardData);
            }
        }
        #endregion

        #region Receive Clipboard File on UI Thread.
        /// <summary>
        /// Routes data announced by the peer. Text, and HTML without files, go straight out as
        /// deregister requests. HTML or Image with files first get reserved local names, and then
        /// the socket is asked to receive them, with the result arriving later through the
        /// Completed handler. Image without files and other types do nothing.
        /// </summary>
        public async Task ProcessReceivedClipboardData(ClipboardType type, string clipData, List<FileDataContract> fileList)
        {
            LogManager.Instance.Write(string.Format("Type : {0}", type));

            switch (type)
            {
                case ClipboardType.Text:
                    if (!string.IsNullOrEmpty(clipData))
                    {
                        ClipboardData clipboardData = new ClipboardData();
                        clipboardData.Type = (int)ClipboardType.Text;
                        clipboardData.clipboardString = clipData;
                        DeregisterClipboardChangedEvent(clipboardData);
                    }
                    break;
                case ClipboardType.HTML:
                    if (!string.IsNullOrEmpty(clipData))
                    {
                        ClipboardData clipboardData = new ClipboardData();
                        clipboardData.Type = (int)ClipboardType.HTML;
                        clipboardData.clipboardString = clipData;

                        if (fileList != null)
                        {
                            foreach (var file in fileList)
                            {
                                string fileName = file.FileName;
                                // FileName is replaced in place, so the socket receives into the
                                // reserved name, and ClipboardSetImage and ClipboardSetHtml later
                                // find the file by that name.
                                file.FileName = GetClipboardFileName(fileName);
                            }
                            ClipboardSocketController.Instance.ReceiveFile(type, fileList, clipData);
                        }
                        else
                        {
                            DeregisterClipboardChangedEvent(clipboardData);
                        }
                    }
                    break;
                case ClipboardType.Image:
                    if (fileList != null)
                    {
                        foreach (var file in fileList)
                        {
                            string fileName = file.FileName;
                            file.FileName = GetClipboardFileName(fileName);
                        }
                        ClipboardSocketController.Instance.ReceiveFile(type, fileList, clipData);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the first quoted value after attribute. The search for attribute is
        /// case-insensitive only when attribute is lowercase, because it runs on a lowercased copy.
        /// The copy keeps its indexes, so scanning happens on the original element. Example: img
        /// src="a.png" alt="" returns a.png. An unquoted value leaves startPos at -1, Substring
        /// throws, and the caught exception leaves an empty result.
        /// </summary>
        public string GetAttributeValue(string element, string attribute)
        {
            string str = string.Empty;
            try
            {
                string s = element.ToLower();

                int startPos = -1;
                int endPos = -1;
                // If attribute is absent, IndexOf returns -1, and the scan begins at index
                // attribute.Length - 1.
                for (int i = s.IndexOf(attribute) + attribute.Length; i < element.Length; i++)
                {
                    // Either quote character opens or closes the value, and the first one found
                    // after the opening is taken as the end.
                    if (element[i] == '"' || element[i] == '\'')
                    {
                        if (startPos == -1)
                        {
                            startPos = i + 1;
                        }
                        else
                        {
                            endPos = i;
                            break;
                        }

                    }
                }
                str = element.Substring(startPos, endPos - startPos);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("exception: " + e.Message);
            }
            return str;
        }
        #endregion
    }
}
