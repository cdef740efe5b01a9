/*
 * Coordinates file, folder, drop, text and URL sharing with a connected phone through one shared
 * instance. File shares go through StartFileSharing, for outgoing files or from
 * RunShareStartCommand for incoming ones: GetShareContentsDataContractList builds a batch of
 * ShareContentsDataContract items, the items join _inProgressFileList, and the batch is pushed
 * onto _shareQueue. StartFileTransfer brings up the Wi-Fi Direct link when that connection type is
 * set, opens the socket listener, and ProcessSocketConnected hands one queued batch at a time to
 * SocketController. Progress and completion events return through _progressQueue and update
 * NotificationDataManager and FileTransferProgressChanged. Each finished batch either starts the
 * next one or ends in StopFileTransfer, which resets the shared state, shows summary toasts and
 * may deinitialize Wi-Fi Direct.
 */
using Quavilor.Collections;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Microsoft.Office;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Messages;
using Quavilor.Storage;
using Quavilor.SystemServices;
using Quavilor.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// State lives in instance fields and is read and written from socket, Wi-Fi Direct and command
    /// handlers. Keeping the three TaskQueues and the _lock around _shareQueue in place matters
    /// when adding new entry points.
    /// </summary>
    public class ShareManager
    {
        #region Singleton
        /// <summary>
        /// Built on the first read of Instance and kept for the life of the process, so its queues,
        /// lists and event subscriptions are shared by every caller.
        /// </summary>
        private static ShareManager _instance = null;

        /// <summary>
        /// Every handler subscription in this class is made against this one instance, which is why
        /// the unsubscribe-then-subscribe pairs below can prevent duplicates.
        /// </summary>
        public static ShareManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ShareManager();
                }
                return _instance;
            }
        }
        #endregion Singleton

        #region
        /// <summary>
        /// Raised from ProcessSocketProgressChanged with the socket's own arguments, and from
        /// SendSocketTransferCompleted and ContinueFileTransfer with arguments built here that
        /// report 1 of 1 bytes and only a final status.
        /// </summary>
        public event EventHandler<SocketProgressChangedEventArgs> FileTransferProgressChanged;
        /// <summary>
        /// Raised by OnFileTransferFinished on a thread-pool task at the end of StopFileTransfer,
        /// and only when a process named "ValnoRia" is running at that moment.
        /// </summary>
        public event EventHandler<FileShareFailedReason> FileTransferFinished;
        /// <summary>
        /// Raised by ProgressDragStart; the handler is expected to pass its arguments back through
        /// ReturnDragStart so the file list can be sent as a DragStartCommand.
        /// </summary>
        public event EventHandler<DragStartEventArgs> DragStart;
        #endregion

        #region Properties
        private static readonly string _serverPort = "50001";
        /// <summary>
        /// Every Enqueue, Dequeue and Clear on _shareQueue in this class runs inside this lock;
        /// Count and Peek are read without it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Moves from None (after ResetInternalValues) to Connecting (StartFileTransfer), Ready
        /// (waiting for the link or the socket listener) and Sharing (socket connected).
        /// WaitAndStartFileTransfer does nothing while it is Connecting or Ready, and
        /// CancelFileTransfer treats None as "nothing started".
        /// </summary>
        private ShareStatus _shareStatus;
        /// <summary>
        /// Set true by StartFileSharing and false by ResetInternalValues. RunShareStartCommand
        /// reads it to decide whether a new incoming batch can join the running session.
        /// </summary>
        private bool _isFileSharing;
        /// <summary>
        /// The batch currently handed to SocketController. While it is non-null
        /// WaitAndStartFileTransfer will not start another transfer; the completion and failure
        /// paths set it back to null before deciding what to do next.
        /// </summary>
        private List<ShareContentsDataContract> _currentFileTransferList;
        /// <summary>
        /// Holds every file item of every batch queued in the current session, in the order added.
        /// UpdateInProgressFileList changes item statuses here, the remaining counts sent to the
        /// phone are derived from it, and StopFileTransfer takes a snapshot of it for the toast and
        /// cleanup before dropping it.
        /// </summary>
        private List<ShareContentsDataContract> _inProgressFileList;

        /// <summary>
        /// Text and URL notifications created by SendShareContent. An entry is removed when
        /// ContinueFileTransfer receives the acknowledgement and the store could not update the
        /// share by id.
        /// </summary>
        private List<NotificationData> _deferredNotificationDataList = new List<NotificationData>();

        /// <summary>
        /// Pending file batches waiting for the socket. ProcessSocketControllerCompleted puts
        /// unfinished items back with the extra true argument and discards batches whose
        /// notifications are no longer connecting.
        /// </summary>
        private DualQueue<List<ShareContentsDataContract>> _shareQueue = new DualQueue<List<ShareContentsDataContract>>();

        /// <summary>
        /// Start and stop of the transfer both go through this queue, so StartFileTransfer and
        /// StopFileTransfer are never called directly from event handlers.
        /// </summary>
        private TaskQueue _taskQueue = new TaskQueue(1);
        /// <summary>
        /// Carries share start and share stop requests from the phone, so RunShareStartCommand and
        /// RunShareStopCommand run as separate queued items rather than from the caller's thread.
        /// </summary>
        private TaskQueue _commandQueue = new TaskQueue(1);
        /// <summary>
        /// Carries socket progress events. SocketController_Completed places an empty item on it
        /// and awaits that item before it handles the end of the batch.
        /// </summary>
        private TaskQueue _progressQueue = new TaskQueue(1);

        /// <summary>
        /// The foreground process captured by SetDropProcessInformation. When a DROP file arrives,
        /// ProcessSocketProgressChanged checks that this process is still alive before inserting
        /// the file into it; -1 and empty strings mean nothing was captured.
        /// </summary>
        private int _droppedProcessId = -1;
        private string _droppedProcessName = string.Empty;
        private string _droppedWindowTitle = string.Empty;

        /// <summary>
        /// The first file share id of the last batch processed by RunShareStartCommand. The next
        /// incoming batch looks it up in _inProgressFileList to tell whether the previous batch is
        /// still part of the running session.
        /// </summary>
        private string _previousFileShareId = string.Empty;

        public ShareStatus ShareStatus
        {
            get { return _shareStatus; }
        }

        public bool IsFileSharing
        {
            get { return _isFileSharing; }
            // Writable from outside; any value set here feeds the continuous-transfer check in
            // RunShareStartCommand until the next reset.
            set { _isFileSharing = value; }
        }

        public List<ShareContentsDataContract> CurrentFileTransferList
        {
            // Returns the live list, not a copy; it is null whenever no batch is on the socket.
            get { return _currentFileTransferList; }
        }

        public List<ShareContentsDataContract> InProgressFileList
        {
            // Returns the live list, not a copy; it is null after ResetInternalValues or
            // StopFileTransfer.
            get { return _inProgressFileList; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Builds one contract per file for FILE or DROP, or a single text contract for any other
        /// type. The file lists are parallel and indexed by the same position i: shareIds,
        /// uniqueIds, fileSizes and folderShareIds must be at least as long as filePaths, and
        /// relativeFilePaths and dropFolderPaths, when given, too. Any exception, including a short
        /// list or a null body, is logged and null is returned, so every caller checks for null
        /// before use.
        /// </summary>
        public async Task<List<ShareContentsDataContract>> GetShareContentsDataContractList(
            string type, string title, string body, Point dropPoint, List<Guid> shareIds, List<Guid> uniqueIds, bool isSending = true, List<string> filePaths = null, List<ulong> fileSizes = null, List<string> relativeFilePaths = null, List<Guid> folderShareIds = null, List<string> dropFolderPaths = null, string tag = "")
        {
            LogManager.Instance.Write("");

            List<ShareContentsDataContract> ShareContentsList = new List<ShareContentsDataContract>();
            try
            {
                if (type == "FILE" || type == "DROP")
                {
                    if (filePaths != null && filePaths.Count > 0)
                    {
                        // All items in one call share one group id. With a tag it is built
                        // locally, for example tag "abc" gives "Defer_abc", without a store
                        // lookup; otherwise the group of the first share id is read from
                        // NotificationDataManager.
                        string groupId = string.Empty;
                        // Carries the unique id of the folder run being built across iterations,
                        // so consecutive files of one folder share a single unique id.
                        Guid folderUniqueId = Guid.Empty;
                        if (!string.IsNullOrEmpty(tag))
                        {
                            groupId = $"Defer_{tag}";
                        }
                        else
                        {
                            groupId = await NotificationDataManager.Instance.GetGroupId(shareIds[0]);
                        }

                        for (int i = 0; i < filePaths.Count; i++)
                        {
                            ShareContentsDataContract sce = new ShareContentsDataContract();

                            sce.ContentType = type;
                            sce.FileInfoData = new FileDataContract();
                            // A sending item keeps the local source path; a receiving item gets
                            // its destination path built from its relative path, and stays without
                            // a FilePath when no relative paths are passed.
                            if (isSending)
                            {
                                sce.FileInfoData.FilePath = filePaths[i];
                                if (relativeFilePaths != null)
                                {
                                    sce.FileInfoData.RelativeFilePath = relativeFilePaths[i];
                                }
                            }
                            else
                            {
                                if (relativeFilePaths != null)
                                {
                                    sce.FileInfoData.RelativeFilePath = relativeFilePaths[i];
                                    // A received drop goes under that item's own drop folder, for
                                    // example drop folder "D:\Drop" and relative path "a\b.txt"
                                    // give "D:\Drop\a\b.txt"; every other received file goes under
                                    // FlowFolders.IncomingFolder.
                                    if (type == "DROP" && !isSending && dropFolderPaths != null)
                                    {
                                        sce.FileInfoData.FilePath = global::System.IO.Path.Combine(dropFolderPaths[i], relativeFilePaths[i]);
                                    }
                                    else
                                    {
                                        sce.FileInfoData.FilePath = global::System.IO.Path.Combine(FlowFolders.IncomingFolder, relativeFilePaths[i]);
                                    }
                                }
                            }
                            // The displayed name is the part after the last backslash:
                            // "C:\x\report.pdf" becomes "report.pdf", and a plain name with no
                            // backslash is kept whole. Split always returns at least one element,
                            // so a name is always set.
                            string fileName = filePaths[i];
                            string[] tmpList = fileName.Split('\\');
                            if (tmpList != null && tmpList.Count() > 0)
                            {
                                fileName = tmpList.Last();
                            }
                            sce.FileInfoData.FileName = fileName;
                            // The ulong size is cast to long without a checked context, so only
                            // sizes up to long.MaxValue keep their value.
                            sce.FileInfoData.FileSize = (long)fileSizes[i];
                            sce.ShareId = shareIds[i].ToString();
                            sce.IsSending = isSending;
                            // Every new file item starts as Connecting; remaining counts and
                            // re-queuing later treat Connecting items as not yet transferred.
                            sce.FileStatus = FileShareStatus.Connecting;

                            sce.GroupId = groupId;

                            if (type == "DROP")
                            {
                                if (isSending)
                                {
                                    // The drop point is only kept for an outgoing drop; received
                                    // drops use the drop folder path instead.
                                    sce.LastMousePoint = dropPoint;
                                }
                            }

                            // A folder file reuses the unique id of the first file in its run, and
                            // a non-folder file ends the run. Example: folder ids [F, F, empty, F]
                            // with unique ids [u0, u1, u2, u3] give [u0, u0, u2, u3], because the
                            // third file resets the run and the fourth starts a new one with its
                            // own id.
                            if (folderShareIds[i] != Guid.Empty)
                            {
                                sce.FolderShareId = folderShareIds[i].ToString();
                                if (folderUniqueId == Guid.Empty)
                                {
                                    folderUniqueId = uniqueIds[i];
                                }
                                sce.UniqueId = folderUniqueId;
                            }
                            else
                            {
                                folderUniqueId = Guid.Empty;
                                sce.UniqueId = uniqueIds[i];
                            }

                            ShareContentsList.Add(sce);
                        }
                    }
                }
                else
                {
                    // Text, URL and other non-file types always yield exactly one contract. An
                    // empty shareIds list gives the string form of Guid.Empty as its share id.
                    ShareContentsDataContract sce = new ShareContentsDataContract();

                    sce.ContentType = type;
                    sce.TextInfoData = new TextDataContract();
                    sce.TextInfoData.Title = title;
                    // Only non-URL bodies are rewritten, so "a\r\nb" becomes "a\n\nb" while a URL
                    // is passed through unchanged.
                    sce.TextInfoData.Body = type == "URL" ? body : body.Replace("\r", "\n");
                    sce.ShareId = shareIds.FirstOrDefault().ToString();
                    sce.IsSending = isSending;
                    sce.FileStatus = FileShareStatus.Unknown;
                    ShareContentsList.Add(sce);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
                return null;
            }
            return ShareContentsList;
        }

        /// <summary>
        /// Entry point for a file batch in either direction. It builds the contracts, records them
        /// in _inProgressFileList, announces outgoing batches to the phone, queues the batch and
        /// asks for a transfer start. Nothing happens when the list builder returns null or an
        /// empty list.
        /// </summary>
        public async Task StartFileSharing(string title, string body, List<Guid> fileShareIds, List<Guid> folderShareIds, bool isSending, List<string> filePaths, List<ulong> fileSizes, List<string> relativeFilePaths, List<string> dropFolderPaths, Point dropPoint, List<Guid> uniqueIds, string tag)
        {
            LogManager.Instance.Write("");

            string type = string.Empty;
            if (isSending)
            {
                // For outgoing files the drop point (-1, -1) means a plain file share and any
                // other point means a drop at that position.
                if (dropPoint.X == -1 && dropPoint.Y == -1)
                {
                    type = "FILE";
                }
                else
                {
                    type = "DROP";
                }
            }
            else
            {
                // For incoming files the first drop folder path decides the type of the whole
                // batch; RunShareStartCommand puts an empty path there for FILE items, so a batch
                // whose first item is a FILE is treated as FILE.
                if (dropFolderPaths?.Count > 0 && !string.IsNullOrEmpty(dropFolderPaths?.FirstOrDefault()))
                {
                    type = "DROP";
                }
                else
                {
                    type = "FILE";
                }
            }
            // Awaited before the contracts are built, because received paths are combined with
            // FlowFolders.IncomingFolder.
            await FlowFolders.GetFlowFolder();

            List<ShareContentsDataContract> shareContentsList = await GetShareContentsDataContractList(type, title, body, dropPoint, fileShareIds, uniqueIds, isSending, filePaths, fileSizes, relativeFilePaths, folderShareIds, dropFolderPaths, tag);
            if (shareContentsList != null && shareContentsList.Count > 0)
            {
                if (_inProgressFileList == null)
                {
                    _inProgressFileList = new List<ShareContentsDataContract>();
                }
                // Items join the session list before the batch is queued, so the remaining counts
                // computed during progress already include them.
                _inProgressFileList.AddRange(shareContentsList);

                if (isSending)
                {
                    // Only the sending side announces the batch with ShareStartCommand, and it
                    // does so before the batch is queued.
                    await SendFileShareContent(shareContentsList);
                }
                _isFileSharing = true;
                lock (_lock)
                {
                    // The queue is also touched from completion handling and resets, so every
                    // enqueue takes _lock.
                    _shareQueue.Enqueue(shareContentsList);
                }

                LogManager.Instance.Write($"Enqueue - ShareQueue Count : {_shareQueue.Count}");

                // If a batch is already on the socket or a connection is being set up, the call
                // returns without starting anything and the batch waits in _shareQueue for the
                // completion handler.
                await WaitAndStartFileTransfer();
            }
        }

        /// <summary>
        /// Sends a single text or URL share. A deferred notification is stored first, then a
        /// ShareStartCommand follows after a fixed 200 ms pause. The contract is never put on
        /// _shareQueue, and any type other than TEXT or URL produces a contract that is not sent.
        /// </summary>
        public async Task SendShareContent(string type, string title, string body, Guid shareId, Guid uniqueId, string tag)
        {
            LogManager.Instance.Write("");

            List<ShareContentsDataContract> shareContentsList = await GetShareContentsDataContractList(type, title, body, new Point(-1, -1), new List<Guid>() { shareId }, new List<Guid>() { uniqueId }, true, null, null, null, null, null, "");
            if (shareContentsList != null && shareContentsList.Count == 1)
            {
                ShareContentsDataContract sce = shareContentsList.FirstOrDefault();
                if (sce.ContentType == "TEXT" || sce.ContentType == "URL")
                {
                    NotificationData data = NotificationData.GetDeferNotificationData(
                        sce.TextInfoData.Title,
                        sce.TextInfoData.Body,
                        sce.ContentType == "URL" ? NotificationCategory.UrlShared : NotificationCategory.TextShared,
                        string.Empty,
                        tag,
                        uniqueId,
                        true,
                        sce.ShareId);

                    // Kept locally as well, so ContinueFileTransfer can still update this entry
                    // when the phone's acknowledgement arrives and the store update by share id
                    // does not succeed.
                    _deferredNotificationDataList.Add(data);

                    await NotificationDataManager.Instance.AddData(data, false);

                    await Task.Delay(TimeSpan.FromMilliseconds(200));

                    await ShareStartCommand.Send(shareContentsList);
                }
            }
        }

        /// <summary>
        /// Sends ShareStartCommand for an outgoing file batch after rewriting each name. The list
        /// is copied but the items are the same objects, so the renamed FileName also shows in
        /// _inProgressFileList and in the queued batch.
        /// </summary>
        public async Task SendFileShareContent(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("");

            List<ShareContentsDataContract> sendingShareContentsList = new List<ShareContentsDataContract>();
            sendingShareContentsList.AddRange(shareContentsList);

            foreach (ShareContentsDataContract sce in sendingShareContentsList)
            {
                if (!string.IsNullOrEmpty(sce.FileInfoData.RelativeFilePath))
                {
                    // Folder files are announced by relative path with forward slashes, for
                    // example "docs\a.txt" becomes "docs/a.txt", the same '/'-separated form
                    // RunShareStartCommand splits incoming names on.
                    sce.FileInfoData.FileName = sce.FileInfoData.RelativeFilePath.Replace('\\', '/');
                }
                LogManager.Instance.Write("FileName : " + sce.FileInfoData.FileName);
            }

            await ShareStartCommand.Send(sendingShareContentsList);
        }

        /// <summary>
        /// Starts a transfer only when no batch is on the socket and no connection attempt is
        /// Connecting or Ready. StartFileTransfer itself runs as an item on _taskQueue, the same
        /// queue as StopFileTransfer.
        /// </summary>
        public async Task WaitAndStartFileTransfer()
        {
            LogManager.Instance.Write("In");

            if (_currentFileTransferList == null && _shareStatus != ShareStatus.Connecting && _shareStatus != ShareStatus.Ready)
            {
                await _taskQueue.Enqueue(StartFileTransfer);
            }

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Wraps StopFileTransfer as an item on _taskQueue, the queue that also carries
        /// StartFileTransfer. Event handlers use this method rather than calling StopFileTransfer
        /// directly.
        /// </summary>
        public async Task WaitAndStopFileTransfer(bool needWiFiDirectDeinitialize, bool needUpdateDb = true, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("In");

            await _taskQueue.Enqueue(() =>
            {
                return StopFileTransfer(needWiFiDirectDeinitialize, needUpdateDb, reason);
            });

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// File Share를 시작한다.
        /// </summary>
        /// <returns></returns>
        public async Task StartFileTransfer()
        {
            LogManager.Instance.Write("");

            // Set before any awaits, so a WaitAndStartFileTransfer call arriving meanwhile sees
            // Connecting and does not queue a second start.
            _shareStatus = ShareStatus.Connecting;

            // START WiFiDirectConnector
            bool isConnected = false;
            string localAddress = string.Empty;
            // For Wi-Fi Direct, the handlers are detached before being attached so that repeated
            // starts never leave a handler subscribed twice. If the link is not up yet, nothing
            // more happens here: WiFiDirectConnector_Connected opens the socket listener later,
            // and the status stays Connecting until then.
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {
                WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;

                WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnector_StatusChanged;

                isConnected = WiFiDirectConnector.Instance.IsConnected();
                localAddress = WiFiDirectConnector.Instance.LocalHostName;
            }
            else
            {
                // Wi-Fi and USB connections are taken as already connected. The listener address
                // comes from the authenticated device, and stays empty when there is none.
                isConnected = true;
                if (AuthenticationLocalSettings.AuthenticatedDevice != null)
                {
                    localAddress = AuthenticationLocalSettings.AuthenticatedDevice.LocalAddress;
                }
            }

            if (isConnected)
            {
                #pragma warning disable CS4014
                if (SocketController.Instance.IsConnected())
                {
                    await ProcessSocketConnected();
                }
                else
                {
                    _shareStatus = ShareStatus.Ready;
                    SocketController.Instance.Connected -= SocketController_Connected;
                    SocketController.Instance.ProgressChanged -= SocketController_ProgressChanged;
                    SocketController.Instance.ConnectionFailed -= SocketController_ConnectionFailed;
                    SocketController.Instance.Completed -= SocketController_Completed;

                    SocketController.Instance.Connected += SocketController_Connected;
                    SocketController.Instance.ProgressChanged += SocketController_ProgressChanged;
                    SocketController.Instance.ConnectionFailed += SocketController_ConnectionFailed;
                    SocketController.Instance.Completed += SocketController_Completed;

                    SocketController.Instance.OpenSocketListener(localAddress);
                }
                #pragma warning restore CS4014
            }
        }

        /// <summary>
        /// Ends the session. It snapshots the in-progress items, closes the socket, resets all
        /// state, schedules notification updates and toasts, optionally tells the phone to stop,
        /// raises FileTransferFinished, and decides whether to tear down Wi-Fi Direct.
        /// needWiFiDirectDeinitalize only matters when no notification process is running, the
        /// clipboard is off and the reason is not NotificationSessionStopped.
        /// </summary>
        public async Task StopFileTransfer(bool needWiFiDirectDeinitalize, bool needUpdateDb = true, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("");

            List<ShareContentsDataContract> inProgressFileList = new List<ShareContentsDataContract>();
            FileShareFailedReason failedReason = FileShareFailedReason.None;

            // The snapshot is taken before ResetInternalValues clears the field, so the delayed
            // work below still sees the items of this session and is not affected by a new session
            // starting.
            if (_inProgressFileList != null)
            {
                inProgressFileList.AddRange(_inProgressFileList);
                _inProgressFileList.Clear();
                _inProgressFileList = null;

                // Only a failed Wi-Fi enable on the phone for an outgoing batch is reported
                // through FileTransferFinished; every other stop reports None.
                if (reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
                {
                    bool isSending = inProgressFileList?.FirstOrDefault()?.IsSending == true;
                    if (isSending)
                    {
                        failedReason = FileShareFailedReason.FailedTurnOnWiFiFromPhone;
                    }
                }
            }

            // Finish SocketController
            await FinishSocketController();

            // Finish ShareManager
            ResetInternalValues();

            if (inProgressFileList.Count > 0)
            {
                // Runs about one second later on a thread-pool timer and works only on the
                // snapshot: it resets share progress in the store unless needUpdateDb is false,
                // shows the summary toasts, and then deletes zero-byte files left by the transfer.
                ThreadPoolTimer ptimer = ThreadPoolTimer.CreateTimer(
                async (t) =>
                {
                    if (needUpdateDb)
                    {
                        NotificationDataManager.Instance.InitializeShareProgress(inProgressFileList);
                    }

                    await ShowToast(inProgressFileList);

                    RemoveZeroByteFiles(inProgressFileList);
                }, TimeSpan.FromSeconds(1));
            }

            // These reasons are the connection and initialization failures; for them the phone
            // gets a ShareStopCommand with an empty id, while a normal end or a plain disconnect
            // sends nothing.
            if (reason == WiFiDirectDisconnectReason.InitializationFailed ||
               reason == WiFiDirectDisconnectReason.ConnectionFailed ||
               reason == WiFiDirectDisconnectReason.SocketConnectionFailed ||
               reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
            {
                await ShareStopCommand.Send(string.Empty);
            }

            // The process check result is reused below: a running notification process also keeps
            // the Wi-Fi Direct link alive.
            bool isNotificationProcessRunning = Processes.IsRunningProcess("ValnoRia");
            if (isNotificationProcessRunning)
            {
                OnFileTransferFinished(failedReason);
            }

            // Finish WiFiDirectConnector
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {
                if (reason == WiFiDirectDisconnectReason.NotificationSessionStopped)
                {
                    await FinishWiFiDirectConnector(true, reason);
                }
                else if (isNotificationProcessRunning || ClipboardManager.Instance.IsClipboardOn)
                {
                    await FinishWiFiDirectConnector(false);
                }
                else if (!needWiFiDirectDeinitalize)
                {
                    await FinishWiFiDirectConnector(false);
                }
                else
                {
                    await FinishWiFiDirectConnector(true, reason);
                }
            }
        }

        /// <summary>
        /// Detaches the four socket handlers and then closes the connection; StartFileTransfer and
        /// WiFiDirectConnector_Connected attach them again for the next session.
        /// </summary>
        public async Task FinishSocketController()
        {
            LogManager.Instance.Write("");

            SocketController.Instance.Connected -= SocketController_Connected;
            SocketController.Instance.ProgressChanged -= SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed -= SocketController_ConnectionFailed;
            SocketController.Instance.Completed -= SocketController_Completed;

            await SocketController.Instance.CloseConnection();
        }

        /// <summary>
        /// Always detaches the three Wi-Fi Direct handlers; the link itself is torn down only when
        /// needDeinitialize is true, and the reason is passed on to Deinitialize.
        /// </summary>
        public async Task FinishWiFiDirectConnector(bool needDeinitialize = false, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write($"needDeinitialize : {needDeinitialize}");

            WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;

            if (needDeinitialize)
            {
                LogManager.Instance.Write($"reason : {reason}");

                await WiFiDirectConnector.Instance.Deinitialize(reason);
            }
        }

        /// <summary>
        /// Drops every waiting batch under _lock; items of those batches stay in
        /// _inProgressFileList until ResetInternalValues clears that list.
        /// </summary>
        public void SafeClearShareQueue()
        {
            LogManager.Instance.Write("");

            lock (_lock)
            {
                _shareQueue.Clear();
            }

            LogManager.Instance.Write(string.Format("Clear - ShareQueue Count : {0}", _shareQueue.Count));
        }

        /// <summary>
        /// Returns the manager to its idle state. Drop process information, _previousFileShareId
        /// and the deferred notification list are not touched here.
        /// </summary>
        public void ResetInternalValues()
        {
            LogManager.Instance.Write("");

            // Clear ShareQueue.
            SafeClearShareQueue();

            _isFileSharing = false;
            _shareStatus = ShareStatus.None;
            _currentFileTransferList = null;
            _inProgressFileList = null;
        }

        /// <summary>
        /// Runs when the Wi-Fi Direct link comes up after StartFileTransfer found it down. It moves
        /// the status to Ready and opens the listener on the host name from the event, with the
        /// socket handlers attached first so the Connected event is not missed.
        /// </summary>
        private async void WiFiDirectConnector_Connected(object sender, string localHostName)
        {
            LogManager.Instance.Write("");

            _shareStatus = ShareStatus.Ready;

            // Reset event handlers to pervent from duplicated event handling
            SocketController.Instance.Connected -= SocketController_Connected;
            SocketController.Instance.ProgressChanged -= SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed -= SocketController_ConnectionFailed;
            SocketController.Instance.Completed -= SocketController_Completed;

            SocketController.Instance.Connected += SocketController_Connected;
            SocketController.Instance.ProgressChanged += SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed += SocketController_ConnectionFailed;
            SocketController.Instance.Completed += SocketController_Completed;

            await SocketController.Instance.OpenSocketListener(localHostName);
        }

        /// <summary>
        /// A link drop stops the session without asking for deinitialization; the reason still
        /// takes the NotificationSessionStopped branch in StopFileTransfer when it matches.
        /// </summary>
        private async void WiFiDirectConnector_Disconnected(Object sender, WiFiDirectDisconnectReason reason)
        {
            LogManager.Instance.Write($"reason : {reason}");

            await WaitAndStopFileTransfer(false, true, reason);
        }

        /// <summary>
        /// On ConnectionClosed only the socket controller's event handles are reset; no share state
        /// changes here.
        /// </summary>
        private async void WiFiDirectConnector_StatusChanged(object sender, WiFiDirectStatus status)
        {
            LogManager.Instance.Write($"WiFiDirectStatus : {status}");

            if (status == WiFiDirectStatus.ConnectionClosed)
            {
                SocketController.Instance.ResetEventHandle();
            }
        }

        /// <summary>
        /// Only Connected is detached, so a repeated Connected event cannot dequeue a second batch;
        /// progress, failure and completion handlers stay attached for the running batch.
        /// </summary>
        private async void SocketController_Connected(object sender, EventArgs e)
        {
            LogManager.Instance.Write(string.Format("ShareQueue Count : {0}", _shareQueue.Count));

            // Reset event handlers to pervent from duplicated event handling
            SocketController.Instance.Connected -= SocketController_Connected;
            await ProcessSocketConnected();
        }

        /// <summary>
        /// Moves to Sharing and hands exactly one queued batch to SocketController. The direction
        /// is taken from the first item; batches are never empty, because both enqueue sites check
        /// for at least one item. Later batches are started by the completion handler.
        /// </summary>
        private async Task ProcessSocketConnected()
        {
            LogManager.Instance.Write(string.Format("ShareQueue Count : {0}", _shareQueue.Count));

            _shareStatus = ShareStatus.Sharing;

            if (_shareQueue.Count > 0)
            {
                lock (_lock)
                {
                    _currentFileTransferList = _shareQueue.Dequeue();
                }

                LogManager.Instance.Write(string.Format("Dequeue - ShareQueue Count : {0}", _shareQueue.Count));

                if (_currentFileTransferList.FirstOrDefault().IsSending)
                {
                    SocketController.Instance.SendFile(_currentFileTransferList);
                }
                else
                {
                    SocketController.Instance.ReceiveFile(_currentFileTransferList);
                }
            }
            else
            {
                LogManager.Instance.Write("Socket Connected but ShareQueue Count is Zero");
            }
        }

        /// <summary>
        /// The async void handler does no work itself; it passes each event to _progressQueue, the
        /// queue that SocketController_Completed waits on before finishing a batch.
        /// </summary>
        private async void SocketController_ProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            await WaitAndProcessSocketProgressChanged(sender, e);
        }

        /// <summary>
        /// Enqueues ProcessSocketProgressChanged for one event on _progressQueue and awaits the
        /// Task that Enqueue returns.
        /// </summary>
        private async Task WaitAndProcessSocketProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            LogManager.Instance.Write("");

            await _progressQueue.Enqueue(() =>
            {
                return ProcessSocketProgressChanged(sender, e);
            });
        }

        /// <summary>
        /// Handles one progress event in order: it updates the item status, sends at most one start
        /// or completed command to the phone, stops early for items already marked failed, updates
        /// the notification store, and finally raises FileTransferProgressChanged. For a folder
        /// file the event is rewritten to the folder's status and share id before it is raised.
        /// </summary>
        private async Task ProcessSocketProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            FileShareStatus status = (FileShareStatus)e.Status;
            LogManager.Instance.Write(string.Format("{0} ({1})", status, e.Percent));

            // The status is stored before the remaining-count helpers run, so the file being
            // reported is no longer counted as Connecting.
            UpdateInProgressFileList(e.ShareId, status);

            // The lookup yields null when the list was cleared or the share id is not present.
            ShareContentsDataContract progressingData = _inProgressFileList?.FirstOrDefault(x => x.ShareId == e.ShareId);
            if (string.IsNullOrEmpty(e.FolderShareId))
            {
                // Start and completed commands are exclusive: if an event asks for both, only the
                // start command is sent.
                if (e.NeedToSendStartCommand)
                {
                    await SendSocketTransferStart(status, e.ShareId.ToString(), e.Offset);
                }
                else if (e.NeedToSendCompletedCommand)
                {
                    await SendSocketTransferCompleted(status, e.ShareId.ToString());
                }

                // After the command is sent, a cancelled or failed item gets no further store
                // updates or events; IsFailed is set by UpdateInProgressFileList and never cleared
                // there.
                if (progressingData?.IsFailed == true)
                {
                    LogManager.Instance.Write("Already changed to failed");
                    return;
                }

                NotificationDataManager.Instance.UpdateFileTransferProgress(e.ShareId, status, e.CompletedBytes, e.GroupId);

                if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
                {
                    // Percent is formatted with a literal percent sign, for example 42 becomes
                    // "42%", followed by completed and total bytes.
                    LogManager.Instance.Write($"{e.FileName} {e.Status}... ({string.Format("{0}%", e.Percent)}({e.CompletedBytes}/{e.TotalBytes}))");
                }
                else if (status == FileShareStatus.Sent || status == FileShareStatus.Received)
                {
                    LogManager.Instance.Write($"{e.FileName} {e.Status} ({string.Format("{0}%", e.Percent)} ({e.CompletedBytes}/{e.TotalBytes}))");
                }
            }
            else
            {
                // A folder event carries two statuses: e.Status for the single file and
                // e.FolderStatus for the whole folder. The commands and the in-progress update use
                // the file status.
                FileShareStatus status1 = (FileShareStatus)e.Status;
                FileShareStatus status2 = (FileShareStatus)e.FolderStatus;

                if (e.NeedToSendStartCommand)
                {
                    await SendSocketTransferStart(status1, e.ShareId.ToString(), e.Offset);
                }
                else if (e.NeedToSendCompletedCommand)
                {
                    await SendSocketTransferCompleted(status1, e.ShareId.ToString());
                }

                if (progressingData?.IsFailed == true)
                {
                    LogManager.Instance.Write("Already changed to failed");
                    return;
                }

                NotificationDataManager.Instance.UpdateFolderTransferProgress(e.FolderShareId, status2, e.FolderCompletedBytes, e.ShareId, status1, e.CompletedBytes);

                if (status1 == FileShareStatus.Sending || status1 == FileShareStatus.Receiving)
                {
                    LogManager.Instance.Write($"Folder Transfer {status2}... ({string.Format("{0}%", e.Percent)}({e.FolderCompletedBytes}/{e.FolderTotalBytes}))");
                    LogManager.Instance.Write($"{e.FileName} {e.Status}... ({e.CompletedBytes}/{e.TotalBytes})");
                }
                else if (status1 == FileShareStatus.Sent || status1 == FileShareStatus.Received)
                {
                    LogManager.Instance.Write($"Folder Transfer {status2} ({string.Format("{0}%", e.Percent)}({e.FolderCompletedBytes}/{e.FolderTotalBytes}))");
                    LogManager.Instance.Write($"{e.FileName} {e.Status} ({e.CompletedBytes}/{e.TotalBytes})");
                }

                // Subscribers of FileTransferProgressChanged get the folder's status and share id,
                // not the file's; the local status used below still holds the file status.
                e.Status = e.FolderStatus;
                e.ShareId = e.FolderShareId;
            }

            // The file is inserted into the document only when it was received as a drop and the
            // process captured at drop time is still alive. The Task.Run is not awaited, so the
            // insertion runs beside the rest of progress handling, and process names other than
            // the three listed are ignored.
            if (status == FileShareStatus.Received && e.ContentType == "DROP")
            {
                Task.Run(() =>
                {
                    LogManager.Instance.Write("Drop check");
                    if (WindowManager.IsAliveProcess(_droppedProcessName, _droppedProcessId))
                    {
                        switch (_droppedProcessName)
                        {
                            case "WINWORD":
                                LogManager.Instance.Write("WORD");
                                Word.InsertFile(e.FilePath, _droppedWindowTitle);
                                break;
                            case "EXCEL":
                                LogManager.Instance.Write("EXCEL");
                                Excel.InsertFile(e.FilePath, _droppedWindowTitle);
                                break;
                            case "POWERPNT":
                                LogManager.Instance.Write("POWERPOINT");
                                PowerPoint.InsertFile(e.FilePath, _droppedWindowTitle);
                                break;
                        }
                    }
                });
            }

            FileTransferProgressChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// A socket connection failure stops with a deinitialization request and
        /// SocketConnectionFailed, which also sends the phone an empty ShareStopCommand.
        /// </summary>
        private async void SocketController_ConnectionFailed(object sender, EventArgs e)
        {
            LogManager.Instance.Write("");

            await WaitAndStopFileTransfer(true, true, WiFiDirectDisconnectReason.SocketConnectionFailed);
        }

        private async void SocketController_Completed(object sender, SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("");

            // The progress raised before the end (the last file's result and its commands) is handled first.
            await _progressQueue.Enqueue(() => Task.FromResult(0));
            await ProcessSocketControllerCompleted(args);
        }

        /// <summary>
        /// Decides what follows a finished batch. A failed batch stops the session with a
        /// deinitialization request. Otherwise, with the link still up, items still Connecting are
        /// put back on the queue, queued batches whose notifications are all past Connecting are
        /// discarded, and the transfer restarts if anything is left here or on the phone; with the
        /// link down, or on any exception, the session stops without a deinitialization request.
        /// </summary>
        public async Task ProcessSocketControllerCompleted(SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("");

            try
            {
                if (args.FailedReason != FileShareFailedReason.None)
                {
                    LogManager.Instance.Write($"Failed. Reason : {args.FailedReason}");
                    _currentFileTransferList = null;
                    await WaitAndStopFileTransfer(true);
                }
                else
                {
                    bool isConnected = false;
                    // Check whether Wi-Fi Direct is connected or not.
                    if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
                    {
                        isConnected = WiFiDirectConnector.Instance.IsConnected();
                    }
                    else
                    {
                        isConnected = true; // Wi-Fi or USB
                    }

                    if (isConnected)
                    {
                        LogManager.Instance.Write("Wi-Fi Direct, Wi-Fi or USB connected");

                        // Items never reached in this batch still have Connecting status. They are
                        // put back as a new batch so the next socket session carries them.
                        IEnumerable<ShareContentsDataContract> remainedList = args.ShareContents?.Where(x => x.FileStatus == FileShareStatus.Connecting);
                        if (remainedList != null && remainedList.Count() > 0)
                        {
                            LogManager.Instance.Write($"Exist remainded shared contents. count : {remainedList.Count()}");
                            lock (_lock)
                            {
                                _shareQueue.Enqueue(remainedList.ToList(), true);
                            }
                            LogManager.Instance.Write($"Enqueue - ShareQueue Count : {_shareQueue.Count}");
                        }

                        if (_shareQueue.Count > 0)
                        {
                            // Leading batches are discarded while every notification in their
                            // group has left Connecting. Example: statuses [ReceivingFailed, Sent]
                            // give 2 of 2 and the batch is dequeued; [ReceivingFailed, Connecting]
                            // give 1 of 2 and the loop stops. A missing or empty group list also
                            // stops the loop, so that batch is kept.
                            while (_shareQueue.Count > 0)
                            {
                                List<ShareContentsDataContract> shareContents = _shareQueue.Peek();
                                // The group is taken from the first item only; every item built by
                                // one GetShareContentsDataContractList call shares that group id.
                                List<NotificationData> notiDataForGroup = await NotificationDataManager.Instance.GetNotifications(shareContents[0].GroupId);
                                if (notiDataForGroup == null)
                                {
                                    break;
                                }
                                IEnumerable<NotificationData> nonConnectingContents = notiDataForGroup.Where(x => x.FileTransferStatus != FileShareStatus.Connecting);
                                if (nonConnectingContents == null || nonConnectingContents.Count() == 0)
                                {
                                    break;
                                }
                                LogManager.Instance.Write($"nonConnectingContents[0].FileStatus : {nonConnectingContents.FirstOrDefault().FileTransferStatus}");
                                if (nonConnectingContents.Count() != notiDataForGroup.Count)
                                {
                                    break;
                                }
                                LogManager.Instance.Write($"Dequeue (Already canceled) - ShareQueue Count : {_shareQueue.Count}");
                                lock (_lock)
                                {
                                    _shareQueue.Dequeue();
                                }
                            }

                            _currentFileTransferList = null;

                            LogManager.Instance.Write($"sharequeuecount : {_shareQueue.Count}, remote remain count : {args.RemoteRemainCount}");
                            // The phone's remaining count can also restart the transfer, so a new
                            // socket session opens even when nothing is queued here.
                            if (_shareQueue.Count > 0 || args.RemoteRemainCount > 0)
                            {
                                await WaitAndStartFileTransfer();
                            }
                            else
                            {
                                // The normal end of all transfers passes false for needUpdateDb,
                                // so the delayed store reset in StopFileTransfer is skipped.
                                await WaitAndStopFileTransfer(true, false);
                            }
                        }
                        else
                        {
                            _currentFileTransferList = null;
                            if (args.RemoteRemainCount > 0)
                            {
                                await WaitAndStartFileTransfer();
                            }
                            else
                            {
                                await WaitAndStopFileTransfer(true, false);
                            }
                        }
                    }
                    else
                    {
                        // With the link gone, the session ends without a deinitialization request.
                        _currentFileTransferList = null;
                        await WaitAndStopFileTransfer(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                _currentFileTransferList = null;
                await WaitAndStopFileTransfer(false);
            }
        }

        /// <summary>
        /// Tells the phone a file transfer is starting, along with how many files are left
        /// including this one. Example: four items whose first has just moved to Sending leave
        /// three Connecting, so 3 + 1 = 4 is sent. A sender always reports offset 0, a receiver
        /// passes its resume offset, and any other status sends nothing.
        /// </summary>
        public async Task SendSocketTransferStart(FileShareStatus status, string shareId, long offset = 0)
        {
            int remainCount = 0;
            if (_inProgressFileList != null)
            {
                remainCount = _inProgressFileList.Where(x => x.FileStatus == FileShareStatus.Connecting).Count() + 1;
            }

            LogManager.Instance.Write(string.Format("remainCount : {0}", remainCount));

            switch (status)
            {
                case FileShareStatus.Sending:
                    await SocketTransferStartCommand.Send(shareId, 0L, remainCount);
                    break;
                case FileShareStatus.Receiving:
                    await SocketTransferStartCommand.Send(shareId, offset, remainCount);
                    break;
            }
        }

        /// <summary>
        /// Sends the phone the result of one file with the count of files still to go. On failure
        /// the count also leaves out the failed item, and for folder items the rest of that folder,
        /// which is marked failed in _inProgressFileList. fileRemainedList is a deferred query, so
        /// each Count() re-reads the current statuses.
        /// </summary>
        public async Task SendSocketTransferCompleted(FileShareStatus status, string shareId)
        {
            int remainCount = 0;
            if (_inProgressFileList != null)
            {
                IEnumerable<ShareContentsDataContract> fileRemainedList = _inProgressFileList.Where(x => x.FileStatus == FileShareStatus.Connecting);
                remainCount = fileRemainedList.Count();

                LogManager.Instance.Write(string.Format("Default remainCount = {0} / status : {1} / shareId : {2}", remainCount, status, shareId));

                // Only failure statuses change the default count; a success keeps the plain count
                // of items still Connecting.
                if (status == FileShareStatus.SendingFailed || status == FileShareStatus.ReceivingFailed)
                {
                    ShareContentsDataContract currentFileItem = _inProgressFileList.FirstOrDefault(x => x.ShareId == shareId);

                    bool isAlreadyFailed = false;
                    // An item is already failed when an earlier status update or a cancel marked
                    // it SendingFailed, ReceivingFailed or ConnectingFailed.
                    if (currentFileItem.FileStatus == FileShareStatus.SendingFailed || currentFileItem.FileStatus == FileShareStatus.ReceivingFailed || currentFileItem.FileStatus == FileShareStatus.ConnectingFailed)
                    {
                        isAlreadyFailed = true;
                    }
                    LogManager.Instance.Write(string.Format("isAlreadyFailed = {0}", isAlreadyFailed));

                    if (!string.IsNullOrEmpty(currentFileItem.FolderShareId))
                    {
                        // Example: five Connecting items, three of them in the failing folder,
                        // with the file already failed: 5 - 3 = 2 files are reported as remaining,
                        // and the three folder items are then marked failed so later counts leave
                        // them out.
                        IEnumerable<ShareContentsDataContract> folderFileList = fileRemainedList.Where(x => x.FolderShareId == currentFileItem.FolderShareId);
                        if (folderFileList.Any())
                        {
                            if (isAlreadyFailed)
                            {
                                remainCount = fileRemainedList.Count() - folderFileList.Count();
                            }
                            else
                            {
                                remainCount = fileRemainedList.Count() - folderFileList.Count() - 1;
                                UpdateInProgressFileList(shareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed);
                            }

                            foreach (ShareContentsDataContract ce in folderFileList)
                            {
                                UpdateInProgressFileList(ce.ShareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed);
                            }
                        }
                    }
                    else
                    {
                        if (isAlreadyFailed)
                        {
                            remainCount = fileRemainedList.Count();
                        }
                        else
                        {
                            UpdateInProgressFileList(shareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed);
                            remainCount = fileRemainedList.Count() - 1;
                        }
                    }
                }
            }

            LogManager.Instance.Write(string.Format("remainCount : {0}", remainCount));

            // Sending and SendingFailed report the outgoing side. Received and ReceivingFailed
            // also write the result to the store and raise a progress event of 1 of 1 bytes for
            // the receiving side. Other statuses, Sent included, send no command.
            switch (status)
            {
                case FileShareStatus.Sending:
                    await SocketTransferCompletedCommand.Send(true, shareId, true, remainCount);
                    break;
                case FileShareStatus.SendingFailed:
                    await SocketTransferCompletedCommand.Send(false, shareId, true, remainCount);
                    break;
                case FileShareStatus.ReceivingFailed:
                case FileShareStatus.Received:
                    string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(shareId));
                    if (status == FileShareStatus.Received)
                    {
                        NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, true, false);
                        await SocketTransferCompletedCommand.Send(true, shareId, false, remainCount);
                        FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId,
                            FileShareStatus.Received, needToSendStartCommand: false, needToSendCompletedCommand: true, contentType: "FILE"));
                    }
                    else
                    {
                        NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, false, false);
                        await SocketTransferCompletedCommand.Send(false, shareId, false, remainCount);
                        FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId,
                            FileShareStatus.ReceivingFailed, needToSendStartCommand: false, needToSendCompletedCommand: true, contentType: "FILE"));
                    }
                    break;
            }
        }

        /// <summary>
        /// The remainCount of -1 is the value ContinueFileTransfer treats as a text or URL
        /// completion rather than a file result.
        /// </summary>
        public async Task SendTextUrlShareAcknowledge(string shareId)
        {
            await SocketTransferCompletedCommand.Send(true, shareId, false, -1);
        }

        /// <summary>
        /// Cancels one or more shares, or everything when no ids are given. For each active
        /// notification it marks the share failed in the store and in _inProgressFileList, closes
        /// the socket at most once, and stops the session when no file sharing is left. isSending
        /// false skips the stop commands, so a cancel from the phone is not sent back. groupId is
        /// not read.
        /// </summary>
        public async Task CancelFileTransfer(string groupId, List<string> shareIds, bool isSending = true, bool forceShareStopCommand = false)
        {
            LogManager.Instance.Write("");

            // Before any transfer has started there is nothing local to stop; the phone is told
            // only when forceShareStopCommand is set.
            if (_shareStatus == ShareStatus.None)
            {
                LogManager.Instance.Write("File sharing is not started yet");
                if (forceShareStopCommand)
                {
                    await ShareStopCommand.Send(string.Empty);
                }
                return;
            }

            bool isSocketClosed = false;
            if (shareIds != null && shareIds.Count() > 0)
            {
                foreach (string shareId in shareIds)
                {
                    if (isSending)
                    {
                        await ShareStopCommand.Send(shareId);
                    }

                    NotificationData notiData = await NotificationDataManager.Instance.GetNotificationByShareId(shareId, true);
                    if (notiData != null)
                    {
                        // Only shares still Sending, Receiving or Connecting are failed; finished
                        // or already failed notifications are left as they are.
                        switch (notiData.FileTransferStatus)
                        {
                            case FileShareStatus.Sending:
                            case FileShareStatus.Receiving:
                            case FileShareStatus.Connecting:
                                NotificationDataManager.Instance.UpdateFileTransferProgress(shareId, notiData.IsMine ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1, string.Empty, true);

                                // A folder cancel fails every file that is neither Sent nor
                                // Received, so finished files keep their status for the toast.
                                if (notiData.IsFolderTransfer)
                                {
                                    List<FileData> fileDataList = notiData.Files;
                                    if (fileDataList != null)
                                    {
                                        foreach (FileData fd in fileDataList)
                                        {
                                            if (fd.FileTransferStatus != FileShareStatus.Sent && fd.FileTransferStatus != FileShareStatus.Received)
                                            {
                                                UpdateInProgressFileList(fd.ShareID, notiData.IsMine ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    UpdateInProgressFileList(shareId, notiData.IsMine ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed);
                                }

                                // The socket is closed only for a share that is moving bytes
                                // during Sharing, and only once per call even when several ids
                                // match.
                                if (notiData.FileTransferStatus == FileShareStatus.Sending || notiData.FileTransferStatus == FileShareStatus.Receiving)
                                {
                                    if (_shareStatus == ShareStatus.Sharing && !isSocketClosed)
                                    {
                                        await SocketController.Instance.CloseConnection();
                                        isSocketClosed = true;
                                    }
                                }
                                break;
                        }
                    }
                }

                // Once the store reports no file sharing in progress, any pending Wi-Fi Direct
                // connect is cancelled. When the socket was not closed above, the session stops
                // with a deinitialization request; when it was, the stop is left out.
                if (!await NotificationDataManager.Instance.IsFileSharingInProgress())
                {
                    WiFiDirectConnector.Instance.CancelConnect();
                    if (_shareStatus == ShareStatus.Connecting)
                    {
                        WiFiDirectConnector.Instance.CanceledForConnecting = true;
                    }
                    if (!isSocketClosed)
                    {
                        await WaitAndStopFileTransfer(true);
                    }
                }
            }
            else
            {
                // Without share ids everything is cancelled: the pending connect stops, the phone
                // gets an empty ShareStopCommand when this side is sending, and the session is
                // stopped.
                WiFiDirectConnector.Instance.CancelConnect();
                if (_shareStatus == ShareStatus.Connecting)
                {
                    WiFiDirectConnector.Instance.CanceledForConnecting = true;
                }
                if (isSending)
                {
                    await ShareStopCommand.Send(string.Empty);
                }
                await WaitAndStopFileTransfer(true);
            }
        }

        public async Task CancelShareContent(string shareId)
        {
            LogManager.Instance.Write("");

            // Only the stored state changes to Failed; no command is sent and the socket is left
            // open.
            await NotificationDataManager.Instance.UpdateShareContent(shareId, FileShareStatus.Failed, false);
        }

        /// <summary>
        /// File Transfer가 모두 완료되었다는 Event를 발생한다.
        /// </summary>
        public void OnFileTransferFinished(FileShareFailedReason reason = FileShareFailedReason.None)
        {
            // Subscribers run on a thread-pool task, so StopFileTransfer continues without waiting
            // for them.
            Task.Run(() => FileTransferFinished?.Invoke(this, reason));
        }

        /// <summary>
        /// Summarizes a finished session. Items are counted by direction and outcome; any sending
        /// item not Sent, including one still Connecting, counts as failed. Example: sending
        /// statuses [Sent, SendingFailed, Connecting] give one success toast and one failure toast
        /// naming the first failed file. Up to four toasts are shown, and exceptions are only
        /// logged.
        /// </summary>
        private async Task ShowToast(List<ShareContentsDataContract> inProgressFileList)
        {
            LogManager.Instance.Write("");

            try
            {
                int sentCount = 0;
                int sendingFailedCount = 0;
                int receivedCount = 0;
                int receivingFailedCount = 0;

                string sentFileName = string.Empty;
                string sendingFailedFileName = string.Empty;
                string receivedFileName = string.Empty;
                string receivingFailedFileName = string.Empty;

                if (inProgressFileList?.Count > 0)
                {
                    foreach (ShareContentsDataContract contents in inProgressFileList)
                    {
                        if (contents.IsSending)
                        {
                            if (contents.FileStatus == FileShareStatus.Sent)
                            {
                                if (string.IsNullOrEmpty(sentFileName))
                                {
                                    sentFileName = contents.FileInfoData.FileName;
                                }
                                sentCount++;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(sendingFailedFileName))
                                {
                                    sendingFailedFileName = contents.FileInfoData.FileName;
                                }
                                sendingFailedCount++;
                            }
                        }
                        else
                        {
                            if (contents.FileStatus == FileShareStatus.Received)
                            {
                                if (string.IsNullOrEmpty(receivedFileName))
                                {
                                    receivedFileName = contents.FileInfoData.FileName;
                                }
                                receivedCount++;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(receivingFailedFileName))
                                {
                                    receivingFailedFileName = contents.FileInfoData.FileName;
                                }
                                receivingFailedCount++;
                            }
                        }
                    }
                }

                if (sentCount > 0)
                {
                    LogManager.Instance.Write($"Sent Count : {sentCount}");
                    LogManager.Instance.Write("Sent File Name(First) : " + sentFileName);
                    await RunAppServiceForFileShareToast(true, sentCount, 0, sentFileName);
                }

                if (sendingFailedCount > 0)
                {
                    LogManager.Instance.Write($"Sending Failed Count : {sendingFailedCount}");
                    LogManager.Instance.Write("Sending Failed File Name(First) : " + sendingFailedFileName);
                    await RunAppServiceForFileShareToast(true, 0, sendingFailedCount, sendingFailedFileName);
                }
                
                if (receivedCount > 0 )
                {
                    LogManager.Instance.Write($"Received Count : {receivedCount}");
                    LogManager.Instance.Write("Received File Name(First) : " + receivedFileName);
                    await RunAppServiceForFileShareToast(false, receivedCount, 0, receivedFileName);
                }

                if (receivingFailedCount > 0)
                {
                    LogManager.Instance.Write($"Receiving Failed Count : {receivingFailedCount}");
                    LogManager.Instance.Write("Receiving Failed File Name(First) : " + receivingFailedFileName);
                    await RunAppServiceForFileShareToast(false, 0, receivingFailedCount, receivingFailedFileName);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// Wraps one toast request. The file name array holds only the first name, the size array
        /// one zero, and the counts travel on the inner message.
        /// </summary>
        public async Task RunAppServiceForFileShareToast(bool isSending, int succeedCount, int failedCount, string firstFileName = "")
        {
            LogManager.Instance.Write("");

            FileTransferMsgEx message = new FileTransferMsgEx(
                new FileTransferMsg("", "", "", new string[] { firstFileName }, new ulong[1], isSending)
                {
                    SucceedCount = succeedCount,
                    FailedCount = failedCount
                }
            );

            await message.Run();
        }

        /// <summary>
        /// Passes the phone's start reply, its offset and remaining count, to the socket
        /// controller; shareId is only part of the signature.
        /// </summary>
        public void ContinueFileTransfer(string shareId, long offset, int remainCount)
        {
            LogManager.Instance.Write("For Start");

            SocketController.Instance.SetStartEventHandle(offset, remainCount);
        }

        /// <summary>
        /// Handles the phone's completion reply. A negative remainCount marks a text or URL
        /// acknowledgement and only updates notifications. Otherwise, when isSend is false, the
        /// file is treated as one this side sent: its item becomes Sent or SendingFailed, the store
        /// is updated for the single file or for its folder, and a 1-of-1-byte progress event is
        /// raised. In both file cases the socket controller then gets the result.
        /// </summary>
        public async Task ContinueFileTransfer(bool isSuccess, string shareId, bool isSend, int remainCount)
        {
            LogManager.Instance.Write("For Completed");

            if (remainCount < 0)
            {
                bool result = await NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, isSuccess, true);
                if (!result)
                {
                    // When the store update by share id returns false, the notification kept by
                    // SendShareContent is written as Sent and then dropped from the local list.
                    NotificationData deferredData = _deferredNotificationDataList.FirstOrDefault(x => x.ShareID == shareId);
                    if (deferredData != null)
                    {
                        deferredData.FileTransferStatus = FileShareStatus.Sent;
                        await NotificationDataManager.Instance.AddOrReplaceData(deferredData, false);
                        _deferredNotificationDataList.Remove(deferredData);
                    }
                }
            }
            else
            {
                string fileShareId = shareId;
                if (!isSend)
                {
                    UpdateInProgressFileList(fileShareId, isSuccess ? FileShareStatus.Sent : FileShareStatus.SendingFailed);
                    // Get Notification Data to check whether requested file data is for folder transfer or not
                    NotificationData notiData = await NotificationDataManager.Instance.GetNotificationDataByFileDataShareId(fileShareId);
                    // No folder notification owns this file id, so it is a single-file share and
                    // is reported on its own id.
                    if (notiData == null)
                    {
                        string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(fileShareId));
                        NotificationDataManager.Instance.UpdateTransferCompletedResult(fileShareId, isSuccess, true);
                        if (isSuccess)
                        {
                            FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, fileShareId,
                                FileShareStatus.Sent, needToSendStartCommand: false, needToSendCompletedCommand: false, contentType: "FILE"));
                        }
                        else
                        {
                            FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, fileShareId,
                                FileShareStatus.SendingFailed, needToSendStartCommand: false, needToSendCompletedCommand: false, contentType: "FILE"));
                        }
                    }
                    else
                    {
                        NotificationData folderNotiData = await NotificationDataManager.Instance.GetNotification(notiData.UniqueID);
                        if (folderNotiData != null)
                        {
                            string folderShareId = folderNotiData.ShareID;
                            string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(folderShareId));
                            await NotificationDataManager.Instance.UpdateFolderFileTransferCompletedResult(fileShareId, isSuccess, true, string.Empty);
                            // Any failed file fails the whole folder at once. On success the
                            // folder is marked Sent only when this file is the last one in its
                            // file list; for example, with files [a, b, c] a success for c
                            // completes the folder while a success for b does not.
                            if (!isSuccess)
                            {
                                NotificationDataManager.Instance.UpdateTransferCompletedResult(folderShareId, isSuccess, true);
                                FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, folderShareId,
                                    FileShareStatus.SendingFailed, needToSendStartCommand: false, needToSendCompletedCommand: false, contentType: "FILE"));
                            }
                            else
                            {
                                if (folderNotiData.Files?.LastOrDefault().ShareID == fileShareId)
                                {
                                    NotificationDataManager.Instance.UpdateTransferCompletedResult(folderShareId, isSuccess, true);
                                    FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, folderShareId,
                                        FileShareStatus.Sent, needToSendStartCommand: false, needToSendCompletedCommand: false, contentType: "FILE"));
                                }
                            }
                        }
                    }
                }

                SocketController.Instance.SetCompletedEventHandle(isSuccess, fileShareId, isSend, remainCount);
            }
        }

        /// <summary>
        /// Sets the status of the first item with this share id. It does nothing when the list is
        /// null or the id is absent; a failure status also sets IsFailed, which later progress
        /// events check before touching the store.
        /// </summary>
        private void UpdateInProgressFileList(string shareId, FileShareStatus status)
        {
            ShareContentsDataContract sce = _inProgressFileList?.FirstOrDefault(x => x.ShareId == shareId);
            if (sce != null)
            {
                sce.FileStatus = status;
                if (status == FileShareStatus.SendingFailed || status == FileShareStatus.ReceivingFailed)
                {
                    sce.IsFailed = true;
                }
            }
        }

        #region Folder Share
        /// <summary>
        /// A null file list raises nothing; otherwise the handler gets the list and thumbnail name
        /// and is expected to answer through ReturnDragStart.
        /// </summary>
        public void ProgressDragStart(List<FileDataContract> fileList, string thumbnailFileName)
        {
            LogManager.Instance.Write($"File List Count : {fileList?.Count()}");

            if (fileList != null)
            {
                DragStartEventArgs ds = new DragStartEventArgs();
                ds.FileList = fileList;
                ds.ThumbnailFileName = thumbnailFileName;
                DragStart?.Invoke(this, ds);
            }
        }

        /// <summary>
        /// A null argument sends nothing; otherwise only the file list goes back to the phone.
        /// </summary>
        public async Task ReturnDragStart(DragStartEventArgs dragStartEventArgs)
        {
            LogManager.Instance.Write("");

            if (dragStartEventArgs != null)
            {
                await DragStartCommand.Send(dragStartEventArgs.FileList);
            }
        }

        /// <summary>
        /// Captures the foreground process name, id and window title at drop time, so that a DROP
        /// file received later can be inserted into that window.
        /// </summary>
        public void SetDropProcessInformation()
        {
            _droppedProcessName = WindowManager.GetForegroundProcessName();
            _droppedProcessId = WindowManager.GetForegroundProcessId();
            _droppedWindowTitle = WindowManager.GetForegroundWindowTitle();

            LogManager.Instance.Write(string.Format("{0}|{1}|{2}", _droppedProcessName, _droppedProcessId, _droppedWindowTitle));
        }

        /// <summary>
        /// Restores the "nothing captured" values: an empty name, id -1 and an empty title.
        /// </summary>
        public void ResetDropProcessInformation()
        {
            LogManager.Instance.Write("");

            _droppedProcessName = string.Empty;
            _droppedProcessId = -1;
            _droppedWindowTitle = string.Empty;
        }
        #endregion Folder Share

        /// <summary>
        /// Runs RunShareStartCommand as an item on _commandQueue, the same queue as share stop
        /// requests.
        /// </summary>
        public async Task WaitAndRunShareStartCommand(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("In");

            await _commandQueue.Enqueue(() =>
            {
                return RunShareStartCommand(shareContentsList);
            });

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Runs RunShareStopCommand as an item on _commandQueue.
        /// </summary>
        public async Task WaitAndRunShareStopCommand(string shareId)
        {
            LogManager.Instance.Write("In");

            await _commandQueue.Enqueue(() =>
            {
                return RunShareStopCommand(shareId);
            });

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Handles the phone's share start request. Text and URL contents are acknowledged when the
        /// phone's protocol version is at least 10 and passed to their services. Each file or drop
        /// gets a checked destination: an existing partial file to resume into, or a new empty file
        /// with a unique name. The receiving service is then started, and when the new batch can
        /// join a running session it is registered and queued at once through StartFileSharing.
        /// </summary>
        private async Task RunShareStartCommand(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("");

            // The UTC tick count, as a string, labels this batch for the receiving service and
            // FlowSessionManager.
            string createdTicks = DateTime.UtcNow.Ticks.ToString();
            List<string> fileNames = new List<string>();
            List<ulong> fileSizes = new List<ulong>();
            List<Guid> fileShareIds = new List<Guid>();
            List<Guid> folderShareIds = new List<Guid>();
            List<string> fileTokens = new List<string>();
            List<string> relativeFilePaths = new List<string>();
            List<string> dropFolderPaths = new List<string>();
            List<Guid> uniqueIds = new List<Guid>();

            long totalFileSizes = 0;
            Guid folderUniqueId = Guid.Empty;

            foreach (ShareContentsDataContract content in shareContentsList)
            {
                switch (content.ContentType)
                {
                    case "FILE":
                    case "DROP":
                        if (content.FileInfoData == null)
                        {
                            // A file content without file data is skipped and adds nothing to the
                            // parallel lists.
                            break;
                        }

                        bool isFolderTransfer = false;
                        if (!string.IsNullOrEmpty(content.FolderShareId))
                        {
                            isFolderTransfer = true;
                        }

                        string flowFolderPath = string.Empty;
                        string receiveFilePath = string.Empty;

                        // Get FlowFolders.IncomingFolder or FlowFolders.DropFolder
                        if (content.ContentType == "FILE")
                        {
                            flowFolderPath = await FlowFolders.GetFlowFolderPath();
                        }
                        else
                        {
                            flowFolderPath = FlowFolders.DropFolder;
                        }

                        // Incoming names are '/'-separated relative paths; "docs/a.txt" gives the
                        // name "a.txt" and the Windows path "docs\a.txt".
                        string[] fileNameList = content.FileInfoData.FileName.Split('/');
                        string fileName = fileNameList.Last();

                        string relativeFilePath = content.FileInfoData.FileName.Replace('/', '\\');
                        // A path whose parent directory leaves the target folder is rejected and
                        // the item is skipped, so no file or directory is created outside it.
                        if (!IsPathInsideFolder(flowFolderPath, relativeFilePath))
                        {
                            LogManager.Instance.Write("Invalid relative file path : " + relativeFilePath);
                            break;
                        }
                        string fullPath = global::System.IO.Path.Combine(flowFolderPath, relativeFilePath);

                        // Directories are only created for nested names; a failure is logged and
                        // the file creation below is still attempted.
                        if (fileNameList.Count() > 1)
                        {
                            try
                            {
                                string dirPath = global::System.IO.Path.GetDirectoryName(fullPath);
                                if (!global::System.IO.Directory.Exists(dirPath))
                                {
                                    global::System.IO.Directory.CreateDirectory(dirPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogManager.Instance.Write("Create Folder Failed Exception : " + ex.Message);
                            }
                        }

                        // Check whether it already existed and complete file transfer or not (to determine getting resent or not)
                        string notiDataFullPath = string.Empty;
                        // A folder file is looked up by its file share id and a single file by its
                        // notification share id, to find where an earlier attempt stored it.
                        if (isFolderTransfer)
                        {
                            FileData notiFileData = await NotificationDataManager.Instance.GetFileDataByShareId(content.ShareId);
                            if (notiFileData != null)
                            {
                                notiDataFullPath = global::System.IO.Path.Combine(notiFileData.ReceivedFolderPath, notiFileData.RelativeFilePath);
                                LogManager.Instance.Write("ReceivedFolderPath : " + notiFileData.ReceivedFolderPath + " | RelativeFilePath : " + notiFileData.RelativeFilePath);
                                LogManager.Instance.Write("notiDataFullPath : " + notiDataFullPath);
                            }
                        }
                        else
                        {
                            NotificationData notiData = await NotificationDataManager.Instance.GetNotificationByShareId(content.ShareId, false);
                            if (notiData != null)
                            {
                                notiDataFullPath = global::System.IO.Path.Combine(notiData.ReceivedFolderPath, notiData.RelativeFilePath);
                            }
                        }

                        bool isExistFile = false;
                        if (!string.IsNullOrEmpty(notiDataFullPath))
                        {
                            isExistFile = global::System.IO.File.Exists(notiDataFullPath);
                        }

                        long existFileSize = 0;
                        if (isExistFile)
                        {
                            LogManager.Instance.Write("Resend Request - Exist File Path : " + notiDataFullPath);
                            existFileSize = FileManager.GetFileSize(notiDataFullPath);
                            // An empty existing file is replaced with a new one. A single file
                            // whose existing size already equals the expected size also gets a new
                            // file instead of resuming; folder files resume whatever their size.
                            if (existFileSize == 0)
                            {
                                isExistFile = false;
                            }
                            if (!isFolderTransfer)
                            {
                                if (existFileSize == content.FileInfoData.FileSize)
                                {
                                    isExistFile = false;
                                }
                            }
                        }

                        if (isExistFile)
                        {
                            receiveFilePath = notiDataFullPath;
                            LogManager.Instance.Write("Resend File Path : " + receiveFilePath);
                        }
                        else
                        {
                            try
                            {
                                LogManager.Instance.Write("Source File Path : " + fullPath);

                                // Check whether duplicated file name exist or not
                                receiveFilePath = FileManager.GetFilePathWithoutDuplication(fullPath);
                                // Creating an empty file reserves the name returned by
                                // GetFilePathWithoutDuplication before the transfer writes to it.
                                using (global::System.IO.FileStream fs = new global::System.IO.FileStream(receiveFilePath, global::System.IO.FileMode.Create))
                                { }
                            }
                            catch (Exception ex)
                            {
                                LogManager.Instance.Write("Wrong file name!!! Exception : " + ex.Message);

                                try
                                {
                                    // The fallback name is the current tick count plus the
                                    // original extension; a name without a dot keeps its whole
                                    // name as the extension, so "README" becomes the ticks
                                    // followed by ".README".
                                    string tickValue = DateTime.Now.Ticks.ToString() + "." + fileName.Split('.').Last();
                                    string fp = global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(fullPath), tickValue);

                                    // Check whether duplicated file name exist or not
                                    receiveFilePath = FileManager.GetFilePathWithoutDuplication(fp);
                                    using (global::System.IO.FileStream fs = new global::System.IO.FileStream(receiveFilePath, global::System.IO.FileMode.Create))
                                    { }
                                }
                                catch (Exception ex2)
                                {
                                    LogManager.Instance.Write("Wrong file name!!! (Ticks) Exception : " + ex2.Message);
                                }
                            }
                        }

                        // Set real file name for file transfer
                        if (!string.IsNullOrEmpty(receiveFilePath))
                        {
                            // The name actually on disk, which may differ after deduplication or
                            // the fallback, is what the receiving service and StartFileSharing
                            // receive.
                            fileName = global::System.IO.Path.GetFileName(receiveFilePath);

                            LogManager.Instance.Write("Real File Path : " + receiveFilePath);
                            fileNames.Add(fileName);
                        }
                        else
                        {
                            // When both creation attempts failed, the incoming name is used as it
                            // stands, still in its '/'-separated form.
                            fileName = content.FileInfoData.FileName;
                            LogManager.Instance.Write("Real File Name(2) : " + fileName);
                            fileNames.Add(fileName);
                        }

                        // The relative path keeps the original directory but uses the final file
                        // name; for "docs\a.txt" saved as "b.txt" it becomes "docs\b.txt".
                        relativeFilePaths.Add(global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(relativeFilePath), fileName));

                        totalFileSizes += content.FileInfoData.FileSize;
                        fileSizes.Add((ulong)content.FileInfoData.FileSize);
                        fileShareIds.Add(Guid.Parse(content.ShareId));

                        // Same grouping rule as GetShareContentsDataContractList: one new unique
                        // id per run of consecutive folder files, and a fresh id for every
                        // non-folder file.
                        if (isFolderTransfer)
                        {
                            folderShareIds.Add(Guid.Parse(content.FolderShareId));
                            if (folderUniqueId == Guid.Empty)
                            {
                                folderUniqueId = Guid.NewGuid();
                            }
                            uniqueIds.Add(folderUniqueId);
                        }
                        else
                        {
                            folderShareIds.Add(Guid.Empty);
                            if (folderUniqueId != Guid.Empty)
                            {
                                folderUniqueId = Guid.Empty;
                            }
                            uniqueIds.Add(Guid.NewGuid());
                        }

                        // A drop has no folder token and records the drop folder; a plain file
                        // carries the incoming folder token and an empty drop folder path, which
                        // later marks the batch as FILE.
                        if (content.ContentType == "DROP")
                        {
                            fileTokens.Add(string.Empty);
                            dropFolderPaths.Add(FlowFolders.DropFolder);
                        }
                        else
                        {
                            fileTokens.Add(FlowFolders.IncomingFolderToken);
                            dropFolderPaths.Add(string.Empty);
                        }
                        break;
                    case "URL":
                        if (content.TextInfoData == null)
                        {
                            break;
                        }

                        // Text and URL contents create no file entries, so they never reach the
                        // receiving service below.
                        if (ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion >= 10)
                        {
                            await SendTextUrlShareAcknowledge(content.ShareId);
                        }
                        await AppServiceManager.RunUrlTransferService(content.TextInfoData.Title, content.TextInfoData.Body, content.ShareId);
                        break;
                    case "TEXT":
                        if (content.TextInfoData != null)
                        {
                            if (ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion >= 10)
                            {
                                await SendTextUrlShareAcknowledge(content.ShareId);
                            }
                            await AppServiceManager.RunTextTransferService(content.TextInfoData.Title, content.TextInfoData.Body, content.ShareId);
                        }
                        break;
                }
            }

            // A batch of only text or URL contents, or whose files were all skipped, ends here.
            if (fileNames.Count == 0)
            {
                return;
            }

            // Get Available Drive Size
            long freeSpace = 0;
            // Free space is measured on the drop folder when the first file is a drop, otherwise
            // on the incoming folder.
            if (!string.IsNullOrEmpty(dropFolderPaths.FirstOrDefault()))
            {
                freeSpace = FileManager.GetFreeSpace(FlowFolders.DropFolder);
            }
            else
            {
                freeSpace = FileManager.GetFreeSpace(FlowFolders.IncomingFolder);
            }

            ShareContentsDataContract lastShareContent = _inProgressFileList?.FirstOrDefault(x => x.ShareId == _previousFileShareId);
            bool isContinuousTransfer = false;

            // Check Available Drive Size
            if (_isFileSharing && freeSpace > totalFileSizes && lastShareContent != null)
            {
                isContinuousTransfer = true;
            }

            // The service gets the continuous flag, and the batch is only queued here when it is
            // set.
            await AppServiceManager.RunWiFiDirectFileReceivingService(string.Empty, string.Empty, createdTicks, fileNames.ToArray(), fileSizes.ToArray(), uniqueIds.ToArray(), fileShareIds.ToArray(), folderShareIds.ToArray(), fileTokens.ToArray(), relativeFilePaths.ToArray(), dropFolderPaths.ToArray(), false, 0, isContinuousTransfer);

            if (isContinuousTransfer)
            {
                string groupId = FlowSessionManager.Instance.AddFileContentsData(createdTicks, fileNames, fileSizes, fileShareIds, folderShareIds, fileTokens, uniqueIds, relativeFilePaths, dropFolderPaths);
                await StartFileSharing(string.Empty, string.Empty, fileShareIds, folderShareIds, false, fileNames, fileSizes, relativeFilePaths, dropFolderPaths, new Point(-1, -1), uniqueIds, groupId);
            }

            // Updated for every batch that reaches this point, whether or not it joined a session,
            // so the next batch is compared against this one.
            _previousFileShareId = fileShareIds.FirstOrDefault().ToString();
        }

        /// <summary>
        /// Marks the file transfer host state as canceled and then cancels one share or all of
        /// them. isSending is false, so no ShareStopCommand goes back to the phone.
        /// </summary>
        private async Task RunShareStopCommand(string shareId)
        {
            ServiceStateManager.Instance.SetState(ServiceStateType.FileTransferHost, FileTransferHostState.FileTransferCanceled.ToString());

            if (string.IsNullOrEmpty(shareId))
            {
                await CancelFileTransfer(string.Empty, null, false);
            }
            else
            {
                await CancelFileTransfer(string.Empty, new List<string>() { shareId }, false);
            }
        }

        /// <summary>
        /// Returns true only when the parent directory of relativePath resolves inside folderPath,
        /// compared without case. A second character equal to the volume separator, as in "C:x", is
        /// rejected. Examples with base "D:\In\": "a\b.txt" resolves to "D:\In\a\" and passes,
        /// "..\x.txt" resolves to "D:\" and fails, and "x.txt" has no separator, so its parent is
        /// the base itself and it passes. Any exception gives false.
        /// </summary>
        private static bool IsPathInsideFolder(string folderPath, string relativePath)
        {
            try
            {
                if (relativePath.Length > 1 && relativePath[1] == global::System.IO.Path.VolumeSeparatorChar)
                {
                    return false;
                }

                // An empty folder path falls back to the current directory. A trailing separator
                // is added so that a sibling such as "D:\Inbox" does not match the base "D:\In\".
                string basePath = global::System.IO.Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
                if (!basePath.EndsWith(global::System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += global::System.IO.Path.DirectorySeparatorChar;
                }

                int index = relativePath.LastIndexOfAny(new char[] { '\\', '/' });
                string parentPath = global::System.IO.Path.Combine(basePath, relativePath.Substring(0, index + 1));
                string fullParentPath = global::System.IO.Path.GetFullPath(parentPath);
                if (!fullParentPath.EndsWith(global::System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    fullParentPath += global::System.IO.Path.DirectorySeparatorChar;
                }

                return fullParentPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Just remove 0 byte file from device for preventing wrong file transfer.
        private void RemoveZeroByteFiles(List<ShareContentsDataContract> shareContents)
        {
            // Runs from the delayed work in StopFileTransfer after the toasts, passing FilePath of
            // every item in the snapshot, whether it was sent or received.
            foreach (ShareContentsDataContract c in shareContents)
            {
                FileManager.RemoveZeroByteFile(c.FileInfoData.FilePath);
            }
        }
        #endregion Methods
    }
}
