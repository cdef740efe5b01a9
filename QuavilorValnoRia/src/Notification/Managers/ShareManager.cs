/*
 * Coordinates file, folder, text and URL sharing with a paired device: it turns caller inputs into
 * ShareContentsDataContract lists, queues file batches, brings up the link (Wi-Fi Direct or
 * another connection type), and hands each batch to SocketController to send or receive. Socket
 * and Wi-Fi Direct events come back into handlers that update the in-progress list, the
 * notification data and the peer, then start the next queued batch or stop and tear down. The
 * shared state is the share queue (changed under _lock), _inProgressFileList,
 * _currentFileTransferList and _shareStatus. Start and stop requests pass through _taskQueue,
 * progress events through _progressQueue, and peer start/stop commands through _commandQueue.
 * After a stop, results are reported through toasts and analytics on a one-second timer.
 */
using Quavilor.Collections;
using System;
using Quavilor.Foundation.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Quavilor.ValnoRia.Notification.Configuration;
using System.Threading.Tasks;
using Windows.System.Threading;
using System.IO;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.Storage;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Notification.Messages;
using Quavilor.Microsoft.Office;
using Windows.Foundation;
using Quavilor.Threading;
using Quavilor.SystemServices;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Version;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Reached through Instance. Every transfer field below belongs to that single object, so all
    /// callers and event handlers see and change the same session state.
    /// </summary>
    public class ShareManager
    {
        /// <summary>
        /// Created on the first read of Instance and returned on every later read.
        /// </summary>
        private static ShareManager _instance;

        public static ShareManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ShareManager();

                return _instance;
            }
        }

        /// <summary>
        /// Text and URL notifications created by SendShareContent wait here until
        /// ContinueTextUrlTransfer finds one by ShareID. It is removed only when the data manager's
        /// completion update returns false and the deferred copy is written instead.
        /// </summary>
        private List<NotificationData> _deferredNotificationDataList = new List<NotificationData>();

        /// <summary>
        /// Each element is one batch: either the contents of one StartFileSharing call, or the
        /// still-Connecting leftovers of a finished socket session. Enqueue, Dequeue and Clear run
        /// inside lock(_lock). New batches pass false as the second argument and requeued leftovers
        /// pass true.
        /// </summary>
        private DualQueue<List<ShareContentsDataContract>> _shareQueue = new DualQueue<List<ShareContentsDataContract>>();
        /// <summary>
        /// Start and stop requests from WaitAndStartFileTransfer and WaitAndStopFileTransfer go
        /// into this queue, so both kinds of request pass through the same queue in the order they
        /// arrive.
        /// </summary>
        private TaskQueue _taskQueue = new TaskQueue(1);
        /// <summary>
        /// Peer ShareStart and ShareStop commands are handed to RunShareStartCommand and
        /// RunShareStopCommand through this queue.
        /// </summary>
        private TaskQueue _commandQueue = new TaskQueue(1);
        /// <summary>
        /// Socket progress events are funnelled through this queue before
        /// ProcessSocketProgressChanged reads or changes the in-progress list.
        /// </summary>
        private TaskQueue _progressQueue = new TaskQueue(1);
        /// <summary>
        /// Static, so all code that touches _shareQueue locks on one shared object.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Moves from None to Connecting in StartFileTransfer, to Ready while the socket listener
        /// is being opened, to Sharing once a batch is dispatched, and back to None in
        /// ResetInternalValues. WaitAndStartFileTransfer refuses to start while it is Connecting or
        /// Ready. CancelFileTransfer returns early while it is None.
        /// </summary>
        private ShareStatus _shareStatus = ShareStatus.None;
        public ShareStatus ShareStatus => _shareStatus;

        /// <summary>
        /// Set true when StartFileSharing queues a batch and false on reset. RunShareStartCommand
        /// reads it to decide whether an incoming batch joins the session already running.
        /// </summary>
        private bool _isFileSharing = false;
        public bool IsFileSharing
        {
            get
            {
                return _isFileSharing;
            }
            set
            {
                _isFileSharing = value;
            }
        }

        /// <summary>
        /// Holds the batch currently given to SocketController. While it is non-null,
        /// WaitAndStartFileTransfer does not queue another start. Every completion path sets it
        /// back to null.
        /// </summary>
        private List<ShareContentsDataContract> _currentFileTransferList = null;
        public List<ShareContentsDataContract> CurrentFileTransferList => _currentFileTransferList;

        /// <summary>
        /// Collects the entries of every batch started in the session. Entries are found by ShareId
        /// to update status, percent and IsFailed, and to count what is still Connecting.
        /// StopFileTransfer takes a snapshot of it and then nulls it.
        /// </summary>
        private List<ShareContentsDataContract> _inProgressFileList = null;
        public List<ShareContentsDataContract> InProgressFileList => _inProgressFileList;

        public event EventHandler<SocketProgressChangedEventArgs> FileTransferProgressChanged;
        public event EventHandler<FileShareFailedReason> FileTransferFinished;

        /// <summary>
        /// SetDropProcessInformation records the foreground process name, id and window title at
        /// drop time. When a DROP file has been received, ProcessSocketProgressChanged uses them to
        /// insert the file into that window.
        /// </summary>
        public event EventHandler<DragStartEventArgs> DragStart;
        private int _droppedProcessId = -1;
        private string _droppedProcessName = string.Empty;
        private string _droppedWindowTitle = string.Empty;

        /// <summary>
        /// Holds the first file share id of the last batch handled by RunShareStartCommand. The
        /// next batch checks it against _inProgressFileList to see whether that earlier batch is
        /// still part of the session.
        /// </summary>
        private string _previousFileShareId = string.Empty;


        /// <summary>
        /// For FILE and DROP it builds one contract per file; for any other type it builds a single
        /// text contract. The lists are parallel: index i of filePaths, fileSizes, shareIds,
        /// uniqueIds, folderShareIds, and relativeFilePaths and dropFolderPaths when given, must
        /// describe the same file. FILE or DROP with no paths returns an empty list. Any exception,
        /// including a null fileSizes or folderShareIds list, is logged and returns null, and every
        /// caller treats null as nothing to share.
        /// </summary>
        public async Task<List<ShareContentsDataContract>> GetShareContentsDataContractList(string type, string title, string body, Point dropPoint, List<Guid> shareIds, List<Guid> uniqueIds,
            bool isSending = true, List<string> filePaths = null, List<ulong> fileSizes = null, List<string> relativeFilePaths = null,
            List<Guid> folderShareIds = null, List<string> dropFolderPaths = null, string tag = "")
        {
            LogManager.Instance.Write("");
            List<ShareContentsDataContract> ShareContentsList = new List<ShareContentsDataContract>();

            try
            {
                if (type == "FILE" || type == "DROP")
                {
                    if (filePaths == null || filePaths.Count == 0)
                        return ShareContentsList;

                    string groupId = string.Empty;

                    string folderShareId = string.Empty; // for folder transfer
                    Guid folderUniqueId = Guid.Empty;

                    // With no tag, every file takes the group id stored for the first share id. A
                    // tag produces the group id "Defer_" followed by the tag, so entries created
                    // from the same tag share one group.
                    if (string.IsNullOrEmpty(tag))
                        groupId = await NotificationDataManager.Instance.GetGroupId(shareIds[0]);
                    else
                        groupId = "Defer_" + tag;

                    for (int i = 0; i < filePaths.Count; i++)
                    {
                        var content = new ShareContentsDataContract();
                        content.ContentType = type;
                        content.FileInfoData = new FileDataContract();
                        // When sending, FilePath is the local source path. When receiving, it
                        // becomes the destination: the matching drop folder for DROP when
                        // dropFolderPaths is given, otherwise FlowFolders.IncomingFolder, joined
                        // with the relative path. A receiving entry without relativeFilePaths is
                        // left with no FilePath.
                        if (isSending)
                        {
                            content.FileInfoData.FilePath = filePaths[i];
                            if (relativeFilePaths != null)
                                content.FileInfoData.RelativeFilePath = relativeFilePaths[i];
                        }
                        else
                        {
                            if (relativeFilePaths != null)
                            {
                                content.FileInfoData.RelativeFilePath = relativeFilePaths[i];
                                if (type == "DROP" && !isSending && dropFolderPaths != null)
                                    content.FileInfoData.FilePath = Path.Combine(dropFolderPaths[i], relativeFilePaths[i]);
                                else
                                content.FileInfoData.FilePath = Path.Combine(FlowFolders.IncomingFolder, relativeFilePaths[i]);
                            }
                        }

                        // The display name is the part after the last backslash, so
                        // "C:\docs\a.txt" gives "a.txt". A relative name with no backslash, such
                        // as "a.txt", stays whole.
                        string[] fileNames = filePaths[i].Split('\\');

                        string filename = filePaths[i];
                        if (fileNames != null && fileNames.Count() > 0)
                        {
                            filename = fileNames.Last();
                        }

                        content.FileInfoData.FileName = filename;
                        // The size arrives as ulong and is stored as long; any value above
                        // long.MaxValue would not fit the signed field.
                        content.FileInfoData.FileSize = (long)fileSizes[i];
                        content.ShareId = shareIds[i].ToString();
                        content.IsSending = isSending;
                        // Every file starts as Connecting. Later code counts Connecting entries as
                        // files still waiting, and requeues them after a socket session.
                        content.FileStatus = FileShareStatus.Connecting;
                        content.GroupId = groupId;
                        if (type == "DROP")
                        {
                            if (isSending)
                                content.LastMousePoint = dropPoint;
                        }

                        // Files of one folder share the unique id of the folder's first file. For
                        // example, folder ids [F, F, none, G] with unique ids [u0, u1, u2, u3]
                        // give [u0, u0, u2, u3]. A file outside any folder keeps its own id and
                        // clears the current folder unique id.
                        if (folderShareIds[i] != Guid.Empty) // for folder transfer
                        {
                            content.FolderShareId = folderShareIds[i].ToString();
                            if (content.FolderShareId != folderShareId)
                            {
                                folderShareId = content.FolderShareId;
                                folderUniqueId = uniqueIds[i];
                            }
                            content.UniqueId = folderUniqueId;
                        }
                        else
                        {
                            folderUniqueId = Guid.Empty;
                            content.UniqueId = uniqueIds[i];
                        }
                        ShareContentsList.Add(content);
                    }
                }
                else
                {
                    var content = new ShareContentsDataContract();
                    content.ContentType = type;
                    content.TextInfoData = new TextDataContract();
                    content.TextInfoData.Title = title;
                    // URL bodies are kept as they are. Other text has each carriage return
                    // replaced by a newline, so "a\r\nb" becomes "a\n\nb".
                    content.TextInfoData.Body = (type == "URL" ? body : body.Replace("\r", "\n"));
                    content.ShareId = shareIds.FirstOrDefault().ToString();
                    content.IsSending = isSending;
                    content.FileStatus = FileShareStatus.Unknown;
                    ShareContentsList.Add(content);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                return null;
            }

            return ShareContentsList;
        }
        /// <summary>
        /// The type is chosen from direction and drop data. When sending, a drop point of (-1, -1)
        /// means FILE and any other point means DROP. When receiving, DROP is chosen only if the
        /// first drop folder path is non-empty. The contents are added to the in-progress list and,
        /// when sending, announced to the peer before the batch is queued and a start is attempted.
        /// </summary>
        public async Task StartFileSharing(string title, string body, List<Guid> fileShareIds, List<Guid> folderShareIds, bool isSending, List<string> filePaths, List<ulong> fileSizes,
            List<string> relativeFilePaths, List<string> dropFolderPaths, Point dropPoint, List<Guid> uniqueIds, string tag)
        {
            LogManager.Instance.Write("");

            string type = string.Empty;
            if (isSending)
            {
                if (dropPoint.X == -1 && dropPoint.Y == -1)
                    type = "FILE";
                else
                    type = "DROP";
            }
            else
            {
                if (dropFolderPaths?.Count > 0 && !String.IsNullOrEmpty(dropFolderPaths?.FirstOrDefault()))
                    type = "DROP";
                else
                    type = "FILE";
            }

            // Runs before the contract list is built, because receiving destination paths are
            // joined with FlowFolders.IncomingFolder.
            await FlowFolders.GetFlowFolder();

            var shareContentsList = await GetShareContentsDataContractList(type, title, body, dropPoint, fileShareIds, uniqueIds,
                isSending, filePaths, fileSizes, relativeFilePaths, folderShareIds, dropFolderPaths, tag);

            if (shareContentsList != null && shareContentsList.Count > 0)
            {
                if (_inProgressFileList == null)
                    _inProgressFileList = new List<ShareContentsDataContract>();

                // Added before the batch is queued, so progress and completion events for these
                // share ids can find their entries even if the socket connects at once.
                _inProgressFileList.AddRange(shareContentsList);

                // Only the sending side announces the contents. The receiving side gets here from
                // RunShareStartCommand, after the peer's announcement has already arrived.
                if (isSending)
                    await SendFileShareContent(shareContentsList);

                _isFileSharing = true;

                lock (_lock)
                {
                    _shareQueue.Enqueue(shareContentsList, false);
                }
                LogManager.Instance.Write($"Enqueue - ShareQueue Count : {_shareQueue.Count}");

                // Queues a start only when no batch is active and no connection attempt is
                // pending. Otherwise the batch waits until ProcessSocketConnected or a completion
                // picks it up.
                await WaitAndStartFileTransfer();
            }
        }

        /// <summary>
        /// Used for TEXT and URL. The drop point is (-1, -1) and the share and unique id lists each
        /// hold one item. A FILE or DROP type reaches this method without file paths, gets an empty
        /// list back, and sends nothing. The notification record is stored first, then the
        /// ShareStartCommand goes out after a 200 ms pause.
        /// </summary>
        public async Task SendShareContent(string type, string title, string body, Guid shareId, Guid uniqueId, string tag)
        {
            LogManager.Instance.Write("");
            var shareContentsList = await GetShareContentsDataContractList(type, title, body, new Point(-1, -1), new List<Guid> { shareId }, new List<Guid> { uniqueId });
            if (shareContentsList != null && shareContentsList.Count == 1)
            {
                var content = shareContentsList.FirstOrDefault();
                if (content.ContentType == "TEXT" || content.ContentType == "URL")
                {
                    // URL shares are stored under NotificationCategory.Link and text under
                    // Clipboard. The copy kept in _deferredNotificationDataList lets
                    // ContinueTextUrlTransfer write the record itself if the data manager's
                    // completion update returns false.
                    var notiData = NotificationData.GetDeferNotificationData(content.TextInfoData.Title, content.TextInfoData.Body, content.ContentType == "URL" ? NotificationCategory.Link : NotificationCategory.Clipboard, "", tag, uniqueId, true, content.ShareId);
                    _deferredNotificationDataList.Add(notiData);

                    await NotificationDataManager.Instance.AddData(notiData);

                    await Task.Delay(TimeSpan.FromMilliseconds(200));

                    await ShareStartCommand.Send(shareContentsList);
                }
            }
        }

        /// <summary>
        /// Only the list is copied. The contracts inside are the same objects held in
        /// _inProgressFileList, so the rewritten FileName is visible there too. A relative path
        /// "docs\a.txt" becomes "docs/a.txt", which RunShareStartCommand on the receiving side
        /// splits on '/'.
        /// </summary>
        public async Task SendFileShareContent(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("");
            List<ShareContentsDataContract> copiedshareContentsList = new List<ShareContentsDataContract>();
            copiedshareContentsList.AddRange(shareContentsList);

            foreach (var item in copiedshareContentsList)
            {
                if (!String.IsNullOrEmpty(item.FileInfoData.RelativeFilePath))
                    item.FileInfoData.FileName = item.FileInfoData.RelativeFilePath.Replace( '\\', '/');
                LogManager.Instance.Write("FileName : " + item.FileInfoData.FileName);
            }

            await ShareStartCommand.Send(copiedshareContentsList);
        }


        /// <summary>
        /// Starts only from the idle states. None, or Sharing after a batch has finished (current
        /// batch null), queue StartFileTransfer. Connecting, Ready, or an active batch only log.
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
        /// Unlike the start path, a stop is always queued, whatever the current state, behind any
        /// start or stop already in _taskQueue.
        /// </summary>
        public async Task WaitAndStopFileTransfer(bool needWiFiDirectDeinitialize, bool needUpdateDb = true, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("In");
            await _taskQueue.Enqueue(() => { return StopFileTransfer(needWiFiDirectDeinitialize, needUpdateDb, reason); });
            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Sets Connecting, then checks the link. On Wi-Fi Direct the connector handlers are
        /// removed and then added again, so repeated starts leave one subscription each. Other
        /// connection types count as connected and use the authenticated device's local address as
        /// host name, or an empty name if no device is set. If Wi-Fi Direct is not yet connected,
        /// nothing more happens here, and WiFiDirectConnector_Connected takes over when the link
        /// comes up.
        /// </summary>
        public async Task StartFileTransfer()
        {
            LogManager.Instance.Write("");
            _shareStatus = ShareStatus.Connecting;
            bool isConnected = false;
            string localHostName = string.Empty;
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {
                WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnector_StatusChanged;

                WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
                WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
                WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnector_StatusChanged;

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

            // An open socket dispatches the next batch right away. Otherwise the status becomes
            // Ready, the socket handlers are subscribed once, and a listener is queued;
            // SocketController_Connected then continues the flow.
            if (isConnected)
            {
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

                    await SocketController.Instance.QueueOpenSocketListener(localHostName);
                }
            }
        }

        /// <summary>
        /// Snapshots and clears the in-progress list, closes the socket and resets all session
        /// state, including the share queue. Results are reported one second later from the
        /// snapshot. A ShareStopCommand goes to the peer only for the four connection-failure
        /// reasons. FailedTurnOnWiFiFromPhone becomes the reported failure reason only when the
        /// first in-progress entry was being sent.
        /// </summary>
        public async Task StopFileTransfer(bool needWiFiDirectDeinitalize, bool needUpdateDb = true, WiFiDirectDisconnectReason reason = WiFiDirectDisconnectReason.None)
        {
            LogManager.Instance.Write("");

            // The snapshot is needed because ResetInternalValues nulls _inProgressFileList before
            // the delayed timer callback reads the entries.
            List<ShareContentsDataContract> inProgressFileList = new List<ShareContentsDataContract>();
            FileShareFailedReason failedReason = FileShareFailedReason.None;
            if (_inProgressFileList != null)
            {
                inProgressFileList.AddRange(_inProgressFileList);

                _inProgressFileList.Clear();
                _inProgressFileList = null;
                if (reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
                {
                    if (inProgressFileList.FirstOrDefault()?.IsSending ?? false)
                    failedReason = FileShareFailedReason.FailedTurnOnWiFiFromPhone;
                }
            }

            await FinishSocketController();
            ResetInternalValues();

            if (inProgressFileList.Count > 0)
            {
                // The callback runs on the thread pool one second after the stop, and
                // StopFileTransfer does not wait for it. It optionally resets progress in the data
                // manager, shows toasts and logs analytics, then deletes zero-byte received files.
                ThreadPoolTimer.CreateTimer(
                    async (t) =>
                    {
                        if (needUpdateDb)
                            NotificationDataManager.Instance.InitializeShareProgress(inProgressFileList);

                        await ReportFileTransferResult(inProgressFileList);

                        RemoveZeroByteFiles(inProgressFileList);
                    }, TimeSpan.FromSeconds(1)
                );
            }

            if (reason == WiFiDirectDisconnectReason.InitializationFailed || reason == WiFiDirectDisconnectReason.ConnectionFailed || reason == WiFiDirectDisconnectReason.SocketConnectionFailed || reason == WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone)
            {
                await ShareStopCommand.Send("");
            }

            // FileTransferFinished is raised only while a process named ValnoRia is running. The
            // same check then keeps the Wi-Fi Direct link up instead of deinitializing it.
            bool isRunningValnoRia = Processes.IsRunningProcess("ValnoRia");

            if (isRunningValnoRia)
            {
                OnFileTransferFinished(failedReason);
            }

            // Deinitialization depends on the reason first. A stopped notification session always
            // deinitializes. Otherwise the connection is kept while the ValnoRia process runs
            // or the clipboard is on, or when the caller did not ask for deinitialization.
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
            {

                if (reason == WiFiDirectDisconnectReason.NotificationSessionStopped)
                    await FinishWiFiDirectConnector(true, reason);
                else if (isRunningValnoRia || ClipboardManager.Instance.IsClipboardOn)
                    await FinishWiFiDirectConnector(false);
                else if (!needWiFiDirectDeinitalize)
                    await FinishWiFiDirectConnector(false);
                else
                    await FinishWiFiDirectConnector(true, reason);
            }
        }

        /// <summary>
        /// Unsubscribes the four socket handlers before queueing the close, so later socket events
        /// no longer reach this class until StartFileTransfer or WiFiDirectConnector_Connected
        /// subscribes them again.
        /// </summary>
        public async Task FinishSocketController()
        {
            LogManager.Instance.Write("");
            SocketController.Instance.Connected -= SocketController_Connected;
            SocketController.Instance.ProgressChanged -= SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed -= SocketController_ConnectionFailed;
            SocketController.Instance.Completed -= SocketController_Completed;

            await SocketController.Instance.QueueCloseConnection();
        }

        /// <summary>
        /// Always detaches the connector handlers. Only needDeinitialize = true tears the link
        /// down, passing the reason to Deinitialize; false leaves the link as it is.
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
        /// Clearing under _lock keeps it from interleaving with Enqueue or Dequeue calls made under
        /// the same lock.
        /// </summary>
        public void SafeClearShareQueue()
        {
            LogManager.Instance.Write("");
            lock (_lock)
            {
                _shareQueue.Clear();
            }

            LogManager.Instance.Write($"Clear - ShareQueue Count : {_shareQueue.Count}");
        }


        /// <summary>
        /// Also drops every queued batch, so pending batches are discarded by a stop and are not
        /// resumed by a later start.
        /// </summary>
        public void ResetInternalValues()
        {
            LogManager.Instance.Write("");
            SafeClearShareQueue();
            _isFileSharing = false;
            _shareStatus = ShareStatus.None;
            _currentFileTransferList = null;
            _inProgressFileList = null;
        }

        /// <summary>
        /// Runs when the link comes up after StartFileTransfer found it down. It does what
        /// StartFileTransfer's not-connected socket branch does, using the host name carried by the
        /// event.
        /// </summary>
        private async void WiFiDirectConnector_Connected(object sender, WiFiDirectConnectedEventArgs e)
        {
            LogManager.Instance.Write("");
            _shareStatus = ShareStatus.Ready;
            SocketController.Instance.Connected -= SocketController_Connected;
            SocketController.Instance.ProgressChanged -= SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed -= SocketController_ConnectionFailed;
            SocketController.Instance.Completed -= SocketController_Completed;

            SocketController.Instance.Connected += SocketController_Connected;
            SocketController.Instance.ProgressChanged += SocketController_ProgressChanged;
            SocketController.Instance.ConnectionFailed += SocketController_ConnectionFailed;
            SocketController.Instance.Completed += SocketController_Completed;

            await SocketController.Instance.QueueOpenSocketListener(e.LocalHostName);
        }

        /// <summary>
        /// A link drop is queued as a stop that updates the data manager but does not ask for
        /// deinitialization. The event's reason is passed on, so NotificationSessionStopped still
        /// deinitializes inside StopFileTransfer.
        /// </summary>
        private async void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectedEventArgs e)
        {
            LogManager.Instance.Write($"reason : {e.Reason}");
            await WaitAndStopFileTransfer(false, true, e.Reason);
        }

        /// <summary>
        /// Only ConnectionClosed leads to an action; every other status is only logged.
        /// </summary>
        private void WiFiDirectConnector_StatusChanged(object sender, WiFiDirectStatusChangedEventArgs e)
        {
            LogManager.Instance.Write($"WiFiDirectStatus : {e.Status}");
            if (e.Status == WiFiDirectStatus.ConnectionClosed)
            {
                SocketController.Instance.SetEventHandle();
            }
        }

        /// <summary>
        /// Removes only itself, so one connect event dispatches one batch. Progress, failure and
        /// completion handlers stay attached for the transfer.
        /// </summary>
        private async void SocketController_Connected(object sender, EventArgs e)
        {
            LogManager.Instance.Write($"ShareQueue Count : {_shareQueue.Count}");
            SocketController.Instance.Connected -= SocketController_Connected;
            await ProcessSocketConnected();
        }

        /// <summary>
        /// Marks the session Sharing, takes one batch from the front of the queue under the lock,
        /// and uses the first entry's IsSending to choose SendFile or ReceiveFile. If the queue is
        /// empty, only a log is written: the status stays Sharing with no current batch, so a later
        /// WaitAndStartFileTransfer can queue a start again.
        /// </summary>
        private async Task ProcessSocketConnected()
        {
            LogManager.Instance.Write($"ShareQueue Count : {_shareQueue.Count}");

            _shareStatus = ShareStatus.Sharing;

            if (_shareQueue.Count != 0)
            {
                lock (_lock)
                {
                    _currentFileTransferList = _shareQueue.Dequeue();
                }
                LogManager.Instance.Write($"Dequeue - ShareQueue Count : {_shareQueue.Count}");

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

        private async void SocketController_ProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            await WaitAndProcessSocketProgressChanged(sender, e);
        }

        /// <summary>
        /// Every progress event waits its turn in _progressQueue, so events are handled in arrival
        /// order rather than in parallel.
        /// </summary>
        private async Task WaitAndProcessSocketProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            LogManager.Instance.Write("");

            // thumbnail, 예를 들어 docx파일에서 thumbnail 2개가 넘어오는 에러 발생하여 queue 사용함. 조심히 다루기...
            await _progressQueue.Enqueue(() => { return ProcessSocketProgressChanged(sender, e); });
        }

        /// <summary>
        /// Records the status and percent, forwards start or completion commands to the peer, and,
        /// unless the entry is already failed, updates the data manager and raises
        /// FileTransferProgressChanged. An event whose share id is not in the in-progress list
        /// stops after the list update, which then does nothing.
        /// </summary>
        private async Task ProcessSocketProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            // e.Status arrives as a number and is read as a FileShareStatus value.
            FileShareStatus status = (FileShareStatus)e.Status;

            LogManager.Instance.Write($"{status} ({e.Percent})");

            UpdateInProgressFileList(e.ShareId, status, e.Percent);

            var progressingData = _inProgressFileList?.FirstOrDefault(x => x.ShareId == e.ShareId);
            if (progressingData == null)
            {
                LogManager.Instance.Write("No progressingData");
                return;
            }

            // These two flags are exclusive here: at most one command is sent for each event, and
            // the start command wins if both are set.
            if (e.NeedToSendStartCommand)
            {
                await SendSocketTransferStart(status, e.ShareId.ToString(), e.Offset);
            }
            else if (e.NeedToSendCompletedCommand)
            {
                await SendSocketTransferCompleted(status, e.ShareId.ToString());
            }

            // 1. socketController_ProgressChanged에서는 task가 비동기이므로 status가 여러번 날아 올 수 있습니다. (이전에 failed된 것이 2번 올 수 있음, Connecting->Failed, ReceivingFailed->Failed).
            // 2. socketController_Completed 처리에서 cancel된 파일 실패를 보냄으로써, failed 부분에 status 갱신 뛰지 않은 show까지 DB에 반영되서 ui에 반영되는 문제 예방
            if (progressingData.IsFailed)
            {
                LogManager.Instance.Write("Already changed to failed");
                return;
            }

            // shareId가 단독일 경우
            if (String.IsNullOrEmpty(e.FolderShareId))
            {
                // Only the 0% and 100% events reach the data manager. The percentages in between
                // go to subscribers through the event alone.
                if (e.Percent == 0 || e.Percent == 100)
                    NotificationDataManager.Instance.UpdateFileTransferProgress(e.ShareId, status, e.CompletedBytes, e.GroupId);

                if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
                    LogManager.Instance.Write($"{e.FileName} {(FileShareStatus)e.Status}... ({e.Percent + "%"}({e.CompletedBytes}/{e.TotalBytes}))");
                else if (status == FileShareStatus.Sent || status == FileShareStatus.Received)
                    LogManager.Instance.Write($"{e.FileName} {(FileShareStatus)e.Status} ({e.Percent + "%"} ({e.CompletedBytes}/{e.TotalBytes}))");
            }
            else // shareId가 folder에 속할 경우
            {
                FileShareStatus folderStatus = (FileShareStatus)e.FolderStatus;
                if (e.Percent == 0 || e.Percent == 100)
                NotificationDataManager.Instance.UpdateFolderTransferProgress(e.FolderShareId, folderStatus, e.FolderCompletedBytes, e.ShareId, status, e.CompletedBytes);

                if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
                {
                    LogManager.Instance.Write($"Folder Transfer {folderStatus}... ({e.Percent + "%"}({e.FolderCompletedBytes}/{e.FolderTotalBytes}))");
                    LogManager.Instance.Write($"{e.FileName} {(FileShareStatus)e.Status}... ({e.CompletedBytes}/{e.TotalBytes})");
                }
                else if (status == FileShareStatus.Sent || status == FileShareStatus.Received)
                {
                    LogManager.Instance.Write($"Folder Transfer {folderStatus} ({e.Percent + "%"}({e.FolderCompletedBytes}/{e.FolderTotalBytes}))");
                    LogManager.Instance.Write($"{e.FileName} {(FileShareStatus)e.Status} ({e.CompletedBytes}/{e.TotalBytes})");
                }
                // Members of a folder are rewritten to the folder's status and share id before the
                // event is raised, so subscribers see folder-level progress on this same args
                // object.
                e.Status = e.FolderStatus;
                e.ShareId = e.FolderShareId;
            }

            // source가 flow 프로세스 외부에서 drag&drop으로 왔고, dest가 office일 경우 특수 처리
            if (status == FileShareStatus.Received && e.ContentType == "DROP")
            {
                Task.Run(() =>
                {
                    LogManager.Instance.Write("Drop check"); //WINWORD EXCEL POWERPNT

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

            // Raised for every event that passed the checks above, using the folder values when
            // the file belongs to a folder.
            FileTransferProgressChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// A failure to connect the socket stops the session with deinitialization and the
        /// SocketConnectionFailed reason, which also sends ShareStopCommand to the peer.
        /// </summary>
        private async void SocketController_ConnectionFailed(object sender, EventArgs e)
        {
            LogManager.Instance.Write("");
            await WaitAndStopFileTransfer(true, true, WiFiDirectDisconnectReason.SocketConnectionFailed);
        }

        private async void SocketController_Completed(object sender, SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("");
            await ProcessSocketControllerCompleted(args);
        }

        /// <summary>
        /// A socket failure stops with deinitialization. On success with the link up, the finished
        /// batch's still-Connecting entries are requeued, queued batches already cancelled are
        /// dropped, and the next batch starts if local or remote work remains; otherwise the
        /// session stops. A lost link, or any exception, stops without deinitializing.
        /// </summary>
        public async Task ProcessSocketControllerCompleted(SocketCompletedEventArgs args)
        {
            LogManager.Instance.Write("");

            try
            {
                if (args.FailedReason != SocketException.None)
                {
                    LogManager.Instance.Write($"Failed. Reason : {args.FailedReason}");

                    _currentFileTransferList = null;

                    await WaitAndStopFileTransfer(true, true); // true -> reason : none
                }
                else
                {
                    bool isConnected = false;
                    if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFiDirect)
                    {
                        isConnected = WiFiDirectConnector.Instance.IsConnected();
                    }
                    else
                    {
                        isConnected = true;
                    }
                    
                    if (isConnected)
                    {
                        LogManager.Instance.Write("Wi-Fi Direct, Wi-Fi or USB connected");

                        // Entries still Connecting were never transferred in this session, so they
                        // are put back into the queue as one batch.
                        var remainedContents = args.ShareContents?.Where(x => x.FileStatus == FileShareStatus.Connecting);
                        if (remainedContents != null && remainedContents.Count() > 0)
                        {
                            LogManager.Instance.Write($"Exist remainded shared contents. count : {remainedContents.Count()}");

                            lock (_lock)
                            {
                                _shareQueue.Enqueue(remainedContents.ToList(), true);
                            }
                            LogManager.Instance.Write($"Enqueue - ShareQueue Count : {_shareQueue.Count}");
                        }

                        //canceling of Connecting should be reflected after "callback of Receive & Disconnect"
                        if (_shareQueue.Count > 0)
                        {
                            // Looks at the front batch through the notifications of its first
                            // entry's group. The batch is dequeued only if every notification in
                            // that group has left Connecting. With three notifications all
                            // SendingFailed, the batch is dropped and the loop checks the next
                            // one. With one still Connecting, the loop stops and the batch stays.
                            while (_shareQueue.Count > 0)
                            {
                                var temp = _shareQueue.Peek();

                                var notificationDataList = await NotificationDataManager.Instance.GetNotifications(temp[0].GroupId);

                                if (notificationDataList == null)
                                    break;

                                var nonConnectingContents = notificationDataList.Where(x => x.FileTransferStatus != FileShareStatus.Connecting);

                                if (nonConnectingContents == null || nonConnectingContents.Count() <= 0)
                                    break;

                                LogManager.Instance.Write($"nonConnectingContents[0].FileStatus : {nonConnectingContents.FirstOrDefault().FileTransferStatus}");

                                if (nonConnectingContents.Count() != notificationDataList.Count)
                                    break;

                                LogManager.Instance.Write($"Dequeue (Already canceled) - ShareQueue Count : {_shareQueue.Count}");
                                lock (_lock)
                                {
                                    _shareQueue.Dequeue();
                                }
                            }
                            _currentFileTransferList = null;

                            LogManager.Instance.Write($"sharequeuecount : {_shareQueue.Count}, remote remain count : {args.RemoteRemainCount}");

                            // A remote remain count above zero starts another round even when the
                            // local queue is empty, so files the peer still holds are received. A
                            // stop from here deinitializes but skips the data manager update.
                            if (_shareQueue.Count > 0 || args.RemoteRemainCount > 0)
                            {
                                await WaitAndStartFileTransfer();
                            }
                            else
                            {
                                await WaitAndStopFileTransfer(true, false);
                            }
                        }
                        else
                        {
                            _currentFileTransferList = null;
                            if (args.RemoteRemainCount > 0)
                                await WaitAndStartFileTransfer();
                            else
                                await WaitAndStopFileTransfer(true, false);
                        }
                    }
                    else
                    {
                        // With the link down, the stop updates the data manager but does not
                        // deinitialize, since there is no connection left to close.
                        _currentFileTransferList = null;
                        await WaitAndStopFileTransfer(false, true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                _currentFileTransferList = null;
                await WaitAndStopFileTransfer(false, true);
            }
        }

        /// <summary>
        /// remainCount is the number of Connecting entries plus one for the file being started, so
        /// three waiting files give 4. Sending always reports offset 0, receiving passes the
        /// event's offset, and any other status sends nothing.
        /// </summary>
        public async Task SendSocketTransferStart(FileShareStatus status, string shareId, Int64 offset = 0)
        {
            int remainCount = 0;
            if (_inProgressFileList != null)
                remainCount = _inProgressFileList.Where(x => x.FileStatus == FileShareStatus.Connecting).Count() + 1; // 전송중 파일 포함

            LogManager.Instance.Write($"remainCount : {remainCount}");

            switch (status)
            {
                case FileShareStatus.Sending:
                    await SocketTransferStartCommand.Send(shareId, 0, remainCount);
                    break;
                case FileShareStatus.Receiving:
                    await SocketTransferStartCommand.Send(shareId, offset, remainCount);
                    break;
            }
        }

        /// <summary>
        /// remainCount starts as the number of Connecting entries. remainedResults is a lazy query
        /// that is evaluated again on every Count(), so statuses changed by
        /// UpdateInProgressFileList show up in later counts. The Sending, SendingFailed,
        /// ReceivingFailed and Received statuses each send a completion command; other statuses
        /// send none.
        /// </summary>
        public async Task SendSocketTransferCompleted(FileShareStatus status, string shareId)
        {
            int remainCount = 0;
            if (_inProgressFileList != null)
            {
                bool isAlreadyFailed = false;

                var remainedResults = _inProgressFileList.Where(x => x.FileStatus == FileShareStatus.Connecting);
                remainCount = remainedResults.Count();

                LogManager.Instance.Write($"Default remainCount = {remainCount} / status : {status} / shareId : {shareId}");

                if (status == FileShareStatus.SendingFailed || status == FileShareStatus.ReceivingFailed)
                {
                    var currentFileItem = _inProgressFileList.FirstOrDefault(x => x.ShareId == shareId);
                    if (currentFileItem.FileStatus == FileShareStatus.SendingFailed || currentFileItem.FileStatus == FileShareStatus.ReceivingFailed || currentFileItem.FileStatus == FileShareStatus.ConnectingFailed)
                    {
                        isAlreadyFailed = true;
                    }

                    LogManager.Instance.Write($"isAlreadyFailed = {isAlreadyFailed}");

                    // 폴더 단위의 전송중 실패이면, 관련 모든 파일 Failed 처리
                    // 폴더 중 일부 파일의 전송 실패이면, 관련 폴더 failed 처리 및 폴더 이외의 파일은 일반 Failed 처리
                    if (!String.IsNullOrEmpty(currentFileItem.FolderShareId))
                    {
                        var remainedResultsForFolder = remainedResults.Where(x => x.FolderShareId == currentFileItem.FolderShareId);
                        if (remainedResultsForFolder.Any())
                        {
                            if (isAlreadyFailed)
                            {
                                remainCount = remainedResults.Count() - remainedResultsForFolder.Count();
                            }
                            else
                            {
                                remainCount = remainedResults.Count() - remainedResultsForFolder.Count() - 1; // 현재 failed된 파일 제외

                                UpdateInProgressFileList(shareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1);
                            }

                            foreach (var eachRemainedItemInCurrentFolder in remainedResultsForFolder)
                            {
                                UpdateInProgressFileList(eachRemainedItemInCurrentFolder.ShareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1);
                            }
                        }
                    }
                    else
                    {
                        // Outside a folder, the file is marked failed first and the count is then
                        // taken again. With 3 Connecting entries and the failing file in Sending,
                        // the count stays 3 after the update and remainCount becomes 2.
                        if (isAlreadyFailed)
                        {
                            remainCount = remainedResults.Count();
                        }
                        else
                        {
                            UpdateInProgressFileList(shareId, status == FileShareStatus.SendingFailed ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1); // 일단 failed로 바꾸어 그 임무를 맡게만들고 이를 remain count에 제외하면 총 모자란 1개의 역할을 해줌.

                            remainCount = remainedResults.Count() - 1;
                        }
                    }
                }
            }
            LogManager.Instance.Write($"remainCount : {remainCount}");

            switch (status)
            {
                case FileShareStatus.Sending:
                    await SocketTransferCompletedCommand.Send(true, shareId, true, remainCount);
                    break;
                case FileShareStatus.SendingFailed:
                    await SocketTransferCompletedCommand.Send(false, shareId, true, remainCount); // 항목 상관없이, 해당 엔터티에 대한 failed 보장해줌. 이후 이 remainCount가 사용됨.
                    break;
                // On the receiving side the result is stored in the data manager and the peer is
                // told with isSend = false. A synthetic 1/1-byte progress event then reports the
                // final status for the share id.
                case FileShareStatus.ReceivingFailed:
                case FileShareStatus.Received:
                    string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(shareId));

                    if (status == FileShareStatus.Received)
                    {
                        NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, true, false);
                        await SocketTransferCompletedCommand.Send(true, shareId, false, remainCount);

                        FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId, FileShareStatus.Received, false, true));
                    }
                    else
                    {
                        NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, false, false);
                        await SocketTransferCompletedCommand.Send(false, shareId, false, remainCount); // 항목 상관없이, 해당 엔터티에 대한 failed 보장해줌. 이후 이 remainCount가 사용됨.

                        FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId, FileShareStatus.ReceivingFailed, false, true));
                    }
                    break;
            }
        }

        /// <summary>
        /// A remain count of -1 is the value ContinueTransfer treats as a text or URL
        /// acknowledgement rather than a file completion.
        /// </summary>
        public async Task SendTextUrlShareAcknowledge(string shareId)
        {
            await SocketTransferCompletedCommand.Send(true, shareId, false, -1);
        }

        /// <summary>
        /// With no session running, it only sends an optional stop. Otherwise each listed share
        /// that is Connecting, Sending or Receiving is marked failed in the data manager and in the
        /// list; for a folder member, all of the folder's unfinished files are marked. The socket
        /// is closed at most once, and only for an active Sending or Receiving file.
        /// ShareStopCommand is sent for each id only when isSending is true, so cancels that came
        /// from the peer are not echoed back.
        /// </summary>
        public async Task CancelFileTransfer(string groupId, List<string> shareIds, bool isSending = true, bool forceShareStopCommand = false)
        {
            LogManager.Instance.Write("");
            if (_shareStatus == ShareStatus.None)
            {
                LogManager.Instance.Write("File sharing is not started yet");

                if (forceShareStopCommand)
                {
                    await ShareStopCommand.Send("");
                }

                return;
            }

            bool isSocketClosed = false;

            if (shareIds != null && shareIds.Count() > 0)
            {
                foreach (var shareId in shareIds)
                {
                    //첫 파일의 화면 표시 이전 코드 시작 부분 작업으로 일부 파일의 전송이 취소될 수 있음
                    var shareContent = _inProgressFileList?.FirstOrDefault(f => f.ShareId == shareId);

                    if (shareContent != null)
                    {
                        FileShareStatus status = shareContent.FileStatus;

                        // ios에서 file 취소 불가...
                        if (shareContent.Percent == 100)
                        {
                            LogManager.Instance.Write($"CANNOT CANCEL - 100% {status}");
                            return;
                        }
                        
                        if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving || status == FileShareStatus.Connecting)
                        {
                            NotificationDataManager.Instance.UpdateFileTransferProgress(shareId, shareContent.IsSending ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1, string.Empty, true);

                            if (!string.IsNullOrEmpty(shareContent.FolderShareId))
                            {
                                var shareContentsForFolder = _inProgressFileList?.Where(ip => ip.FolderShareId == shareContent.FolderShareId);
                                if (shareContentsForFolder != null)
                                {
                                    foreach (var eachContent in shareContentsForFolder)
                                    {
                                        if (eachContent.FileStatus != FileShareStatus.Sent && eachContent.FileStatus != FileShareStatus.Received)
                                        {
                                            UpdateInProgressFileList(eachContent.ShareId, shareContent.IsSending ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                UpdateInProgressFileList(shareId, shareContent.IsSending ? FileShareStatus.SendingFailed : FileShareStatus.ReceivingFailed, -1);
                            }

                            if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
                            {
                                if (_shareStatus == ShareStatus.Sharing && isSocketClosed == false)
                                {
                                    await SocketController.Instance.QueueCloseConnection();
                                    isSocketClosed = true;
                                }
                            }
                        }
                    }
                    if (isSending)
                    {
                        await ShareStopCommand.Send(shareId);
                    }
                }

                // Once the data manager reports no transfer in progress, a pending Wi-Fi Direct
                // connect is cancelled. A stop is queued only if this call did not close the
                // socket itself.
                if (await NotificationDataManager.Instance.IsFileSharingInProgress() == false)
                {
                    WiFiDirectConnector.Instance.CancelConnect();
                    if (_shareStatus == ShareStatus.Connecting)
                        WiFiDirectConnector.Instance.CanceledForConnecting = true;

                    if (isSocketClosed == false)
                        await WaitAndStopFileTransfer(true);
                }
            }
            else
            {
                WiFiDirectConnector.Instance.CancelConnect();
                if (_shareStatus == ShareStatus.Connecting)
                    WiFiDirectConnector.Instance.CanceledForConnecting = true;

                if (isSending)
                {
                    await ShareStopCommand.Send(""); // 드물게 - qr 동시공유, paircancel 일 때 connect 시작해서 데드락 걸리는 2초지나서 finish가 실행됨. 
                }
                await WaitAndStopFileTransfer(true);
            }
        }

        public async Task CancelShareContent(string shareId)
        {
            LogManager.Instance.Write("");
            await NotificationDataManager.Instance.UpdateShareContent(shareId, FileShareStatus.Failed);
        }

        /// <summary>
        /// Handlers run on a thread-pool task, so StopFileTransfer goes on to Wi-Fi Direct teardown
        /// without waiting for them.
        /// </summary>
        public void OnFileTransferFinished(FileShareFailedReason reason = FileShareFailedReason.None)
        {
            Task.Run(() =>
            {
                FileTransferFinished?.Invoke(this, reason);
            });
        }

        /// <summary>
        /// Tallies the snapshot by direction. Any sending entry that is not Sent counts as failed,
        /// Connecting ones included, and likewise any receiving entry that is not Received. For
        /// each category the first non-empty file name is kept, so entries [a.txt Sent, b.txt Sent,
        /// c.txt SendingFailed] give 2 sent shown as a.txt and 1 failed shown as c.txt.
        /// </summary>
        private async Task ReportFileTransferResult(List<ShareContentsDataContract> inProgressFileList)
        {
            LogManager.Instance.Write("");

            try
            {
                if (inProgressFileList == null)
                {
                    return;
                }

                if (inProgressFileList.Any() == false)
                {
                    return;
                }

                int sentCount = 0;
                int sendingFailedCount = 0;
                int receivedCount = 0;
                int receivingFailedCount = 0;
                string sentFileName = string.Empty;
                string sendingFailedFileName = string.Empty;
                string receivedFileName = string.Empty;
                string receivingFailedFileName = string.Empty;

                foreach (var item in inProgressFileList)
                {
                    if (item.IsSending == true)
                    {
                        if (item.FileStatus == FileShareStatus.Sent)
                        {
                            sentFileName = GetNewFileName(sentFileName, item.FileInfoData.FileName);
                            sentCount++;
                        }
                        else
                        {
                            sendingFailedFileName = GetNewFileName(sendingFailedFileName, item.FileInfoData.FileName);
                            sendingFailedCount++;
                        }
                    }
                    else
                    {
                        if (item.FileStatus == FileShareStatus.Received)
                        {
                            receivedFileName = GetNewFileName(receivedFileName, item.FileInfoData.FileName);
                            receivedCount++;
                        }
                        else
                        {
                            receivingFailedFileName = GetNewFileName(receivingFailedFileName, item.FileInfoData.FileName);
                            receivingFailedCount++;
                        }
                    }
                }

                await ReportSent(sentCount, sentFileName);
                await ReportSendingFailed(sendingFailedCount, sendingFailedFileName);
                await ReportReceived(receivedCount, receivedFileName);
                await ReportReceivingFailed(receivingFailedCount, receivingFailedFileName);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the name already chosen. Called with ("", "a.txt") it returns "a.txt", and then
        /// with ("a.txt", "b.txt") it still returns "a.txt".
        /// </summary>
        private string GetNewFileName(string fileName, string newFileName)
        {
            if (!String.IsNullOrEmpty(fileName))
                return fileName;

            return newFileName;
        }

        /// <summary>
        /// A zero count skips both the toast and the analytics event. Each analytics event reads
        /// the authenticated device's type for its connection type.
        /// </summary>
        private async Task ReportSent(int sentCount, string sentFileName)
        {
            if (sentCount > 0)
            {
                await ShowFileTransferSentToast(sentCount, sentFileName);

                ValnoRiaAnalytics.Log(new FlowHistoryFileSentEventLog(0, sentCount).AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
            }
        }

        private async Task ReportSendingFailed(int sendingFailedCount, string sendingFailedFileName)
        {
            if (sendingFailedCount > 0)
            {
                await ShowFileTransferSendingFailedToast(sendingFailedCount, sendingFailedFileName);

                ValnoRiaAnalytics.Log(new FlowHistoryFileSentEventLog(1, sendingFailedCount).AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
            }
        }

        private async Task ReportReceived(int receivedCount, string receivedFileName)
        {
            if (receivedCount > 0)
            {
                await ShowFileTransferReceivedToast(receivedCount, receivedFileName);

                ValnoRiaAnalytics.Log(new FlowHistoryFileReceivedEventLog(0, receivedCount).AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
            }
        }

        private async Task ReportReceivingFailed(int receivingFailedCount, string receivingFailedFileName)
        {
            if (receivingFailedCount > 0)
            {
                await ShowFileTransferReceivingFailedToast(receivingFailedCount, receivingFailedFileName);

                ValnoRiaAnalytics.Log(new FlowHistoryFileReceivedEventLog(1, receivingFailedCount).AddConnectionType((int)AuthenticationLocalSettings.AuthenticatedDevice.DeviceType));
            }
        }

        /// <summary>
        /// Each of the four toast methods builds a FileTransferMsg with one file name and size 0,
        /// sets either SucceedCount or FailedCount to count and the other to 0, and runs it. The
        /// final constructor argument is true for the two sending toasts and false for the two
        /// receiving ones.
        /// </summary>
        public async Task ShowFileTransferSentToast(int count, string firstFileName = "")
        {
            LogManager.Instance.Write($"Sent Count : {count}");
            LogManager.Instance.Write($"Sent File Name(First) : {firstFileName}");

            FileTransferMsg msg = new FileTransferMsg(String.Empty, String.Empty, String.Empty, new string[] { firstFileName }, new ulong[] { 0 }, true);

            msg.SucceedCount = count;
            msg.FailedCount = 0;

            await RunFileTransferMessage(msg);
        }

        public async Task ShowFileTransferSendingFailedToast(int count, string firstFileName = "")
        {
            LogManager.Instance.Write($"Sending Failed Count : {count}");
            LogManager.Instance.Write($"Sending Failed File Name(First) : {firstFileName}");

            FileTransferMsg msg = new FileTransferMsg(String.Empty, String.Empty, String.Empty, new string[] { firstFileName }, new ulong[] { 0 }, true);

            msg.SucceedCount = 0;
            msg.FailedCount = count;

            await RunFileTransferMessage(msg);
        }

        public async Task ShowFileTransferReceivedToast(int count, string firstFileName = "")
        {
            LogManager.Instance.Write($"Received Count : {count}");
            LogManager.Instance.Write($"Received File Name(First) : {firstFileName}");

            FileTransferMsg msg = new FileTransferMsg(String.Empty, String.Empty, String.Empty, new string[] { firstFileName }, new ulong[] { 0 }, false);

            msg.SucceedCount = count;
            msg.FailedCount = 0;

            await RunFileTransferMessage(msg);
        }

        public async Task ShowFileTransferReceivingFailedToast(int count, string firstFileName = "")
        {
            LogManager.Instance.Write($"Receiving Failed Count : {count}");
            LogManager.Instance.Write($"Receiving Failed File Name(First) : {firstFileName}");

            FileTransferMsg msg = new FileTransferMsg(String.Empty, String.Empty, String.Empty, new string[] { firstFileName }, new ulong[] { 0 }, false);

            msg.SucceedCount = 0;
            msg.FailedCount = count;

            await RunFileTransferMessage(msg);
        }

        private async Task RunFileTransferMessage(FileTransferMsg msg)
        {
            var msgEx = new FileTransferMsgEx(msg);
            await msgEx.Run();
        }


        /// <summary>
        /// Handles the peer's start notice by passing the offset and remain count to
        /// SocketController. The shareId argument is not read here.
        /// </summary>
        public void ContinueFileTransfer(string shareId, Int64 offset, Int32 remainCount)
        {
            LogManager.Instance.Write("For Start");
            SocketController.Instance.SetStartEventHandle(offset, remainCount);
        }

        /// <summary>
        /// A negative remainCount marks a text or URL acknowledgement. Otherwise, when isSend is
        /// false the peer has received a file this side sent: the entry is marked Sent or
        /// SendingFailed and completion is reported per file or per folder. For file completions
        /// SocketController always gets the result through SetCompletedEventHandle.
        /// </summary>
        public async Task ContinueTransfer(bool isSuccess, string shareId, bool isSend, Int32 remainCount)
        {
            LogManager.Instance.Write("For Completed");
            if (remainCount < 0)
            {
                await ContinueTextUrlTransfer(isSuccess, shareId);
            }
            else
            {
                if (isSend == false) // receive by remote device
                {
                    UpdateInProgressFileList(shareId, isSuccess ? FileShareStatus.Sent : FileShareStatus.SendingFailed, -1); // simulation

                    var fileItem = _inProgressFileList?.FirstOrDefault(x => x.ShareId == shareId);
                    if (fileItem != null)
                    {
                        if (String.IsNullOrEmpty(fileItem.FolderShareId))
                        {
                            await ContinueFileTransfer(isSuccess, shareId);
                        }
                        else
                        {
                            await ContinueFolderTransfer(isSuccess, fileItem.FolderShareId, shareId);
                        }
                    }
                }

                SocketController.Instance.SetCompletedEventHandle(isSuccess, shareId, isSend, remainCount);
            }
        }

        /// <summary>
        /// When the data manager's completion update returns false, the deferred copy from
        /// SendShareContent is stored with Sent status through AddOrReplaceData and removed from
        /// the deferred list. A share id with no deferred copy does nothing further.
        /// </summary>
        private async Task ContinueTextUrlTransfer(bool isSuccess, string shareId)
        {
            if (!await NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, isSuccess))
            {
                var deferredData = _deferredNotificationDataList.FirstOrDefault(x => x.ShareID == shareId);
                if (deferredData != null)
                {
                    deferredData.FileTransferStatus = FileShareStatus.Sent;
                    await NotificationDataManager.Instance.AddOrReplaceData(deferredData, true);
                    _deferredNotificationDataList.Remove(deferredData);
                }
            }
        }

        /// <summary>
        /// Subscribers get the Sent or SendingFailed event at once. The data manager update runs
        /// one second later on a timer that is not awaited.
        /// </summary>
        private async Task ContinueFileTransfer(bool isSuccess, string shareId)
        {
            string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(shareId));

            if (isSuccess)
            {
                FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId, FileShareStatus.Sent, false, false ));
            }
            else
            {
                FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, shareId, FileShareStatus.SendingFailed, false, false ));
            }

            ThreadPoolTimer.CreateTimer(
                async (t) =>
                {
                    NotificationDataManager.Instance.UpdateTransferCompletedResult(shareId, isSuccess);
                }, TimeSpan.FromSeconds(1)
            );
        }

        /// <summary>
        /// The file's own result is written first. A failure reports the whole folder as
        /// SendingFailed. Success reports the folder as Sent only for the folder's last file in
        /// _inProgressFileList, so for files a, b and c only c's completion raises it. The folder
        /// result is then written one second later, once for each file's completion.
        /// </summary>
        private async Task ContinueFolderTransfer(bool isSuccess, string folderShareId, string fileShareId)
        {
            string groupId = await NotificationDataManager.Instance.GetGroupId(Guid.Parse(folderShareId));

            await NotificationDataManager.Instance.UpdateFolderFileTransferCompletedResult(fileShareId, isSuccess, true);

            if (isSuccess == false)
            {
                FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, folderShareId, FileShareStatus.SendingFailed, false, false ));
            }
            else
            {
                if (_inProgressFileList.Where(x => x.FolderShareId == folderShareId).LastOrDefault()?.ShareId == fileShareId)
                {
                    FileTransferProgressChanged?.Invoke(this, new SocketProgressChangedEventArgs(string.Empty, string.Empty, 1, 1, groupId, folderShareId, FileShareStatus.Sent, false, false));
                }

            }

            ThreadPoolTimer.CreateTimer(
                async (t) =>
                {
                    NotificationDataManager.Instance.UpdateTransferCompletedResult(folderShareId, isSuccess);
                }, TimeSpan.FromSeconds(1)
            );
        }

        /// <summary>
        /// Does nothing when the list is null or the id is unknown. A percent of -1 leaves Percent
        /// unchanged. IsFailed is set for SendingFailed and ReceivingFailed and is never cleared
        /// here, which is what later makes ProcessSocketProgressChanged skip the entry.
        /// </summary>
        private void UpdateInProgressFileList(string shareId, FileShareStatus status, int percent = -1)
        {
            var inProgressFileItem = _inProgressFileList?.FirstOrDefault(x => x.ShareId == shareId);

            if (inProgressFileItem == null)
            {
                return;
            }


            inProgressFileItem.FileStatus = status;
            if (percent >= 0)
            {
                inProgressFileItem.Percent = percent;
            }
            if (status == FileShareStatus.SendingFailed || status == FileShareStatus.ReceivingFailed)
            {
                inProgressFileItem.IsFailed = true;
            }

            LogManager.Instance.Write($"{inProgressFileItem.ShareId} {inProgressFileItem.FileStatus} {inProgressFileItem.Percent}");
        }

        /// <summary>
        /// A null list raises nothing. Otherwise subscribers get the list and thumbnail name, and
        /// may hand the args back through ReturnDragStart to send DragStartCommand.
        /// </summary>
        public void ProgressDragStart(List<FileDataContract> fileList, string thumbnailFileName)
        {
            LogManager.Instance.Write($"File List Count : {fileList?.Count()}");

            if (fileList != null)
            {
                DragStartEventArgs dragStartEventArgs = new DragStartEventArgs();
                dragStartEventArgs.FileList = fileList;
                dragStartEventArgs.ThumbnailFileName = thumbnailFileName;

                DragStart?.Invoke(this, dragStartEventArgs);
            }
        }

        public async Task ReturnDragStart(DragStartEventArgs dragStartEventArgs)
        {
            LogManager.Instance.Write("");
            if (dragStartEventArgs != null)
            {
                await DragStartCommand.Send(dragStartEventArgs.FileList);
            }
        }

        /// <summary>
        /// Captures whichever window is in the foreground when this is called.
        /// ResetDropProcessInformation puts the empty values back, and the Office insert then finds
        /// no live process to target.
        /// </summary>
        public void SetDropProcessInformation()
        {
            _droppedProcessName = WindowManager.GetForegroundProcessName();
            _droppedProcessId = WindowManager.GetForegroundProcessId();
            _droppedWindowTitle = WindowManager.GetForegroundWindowTitle();

            LogManager.Instance.Write($"{_droppedProcessName}|{_droppedProcessId}|{_droppedWindowTitle}");
        }

        public void ResetDropProcessInformation()
        {
            LogManager.Instance.Write("");
            _droppedProcessName = string.Empty;
            _droppedProcessId = -1;
            _droppedWindowTitle = string.Empty;
        }

        /// <summary>
        /// Both peer commands pass through _commandQueue, so a stop that arrives after a start goes
        /// through the same queue after it.
        /// </summary>
        public async Task WaitAndRunShareStartCommand(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("In");
            await _commandQueue.Enqueue(() => { return RunShareStartCommand(shareContentsList); });
            LogManager.Instance.Write("Out");
        }

        public async Task WaitAndRunShareStopCommand(string shareId)
        {
            LogManager.Instance.Write("In");
            await _commandQueue.Enqueue(() => { return RunShareStopCommand(shareId); });
            LogManager.Instance.Write("Out");
        }


        /// <summary>
        /// Prepares this side to receive the batch the peer announced. For each FILE or DROP entry
        /// it picks the target folder, rejects paths outside it, creates subfolders, reuses a
        /// partly received file or creates an empty placeholder, and fills parallel arrays. URL and
        /// TEXT entries are acknowledged and passed to app services. If any file was accepted, the
        /// receiving service is started, and the batch joins a running session when the conditions
        /// further down hold.
        /// </summary>
        private async Task RunShareStartCommand(List<ShareContentsDataContract> shareContentsList)
        {
            LogManager.Instance.Write("");

            // One timestamp serves as the creation id for the whole batch, passed to both the
            // receiving service and FlowSessionManager.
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
            string folderShareId = string.Empty; // for folder transfer
            Guid folderUniqueId = Guid.Empty;
            bool isFolderTransfer = false;

            foreach (var content in shareContentsList)
            {
                switch (content.ContentType)
                {
                    case "FILE":
                    case "DROP":
                        {
                            if (content.FileInfoData == null)
                                continue;

                            isFolderTransfer = false;
                            if (!String.IsNullOrEmpty(content.FolderShareId))
                                isFolderTransfer = true;

                            string flowFolder = string.Empty;
                            string receiveFilePath = string.Empty;

                            if (content.ContentType == "FILE")
                                flowFolder = await FlowFolders.GetFlowFolderPath();
                            else
                                flowFolder = FlowFolders.DropFolder;

                            // The sender rewrote separators to '/'. "All/sub/a.txt" gives fileName
                            // "a.txt" and relativeFilePath "All\sub\a.txt", under the flow folder
                            // for FILE or the drop folder for DROP.
                            string[] fileNamesInRelativePath = content.FileInfoData.FileName.Split('/');

                            string fileName = fileNamesInRelativePath.Last(); // File (xxxx).txt

                            string relativeFilePath = content.FileInfoData.FileName.Replace('/', '\\'); // 가운데 폴더가 있을 경우 포함한 경로 All_Files -> 1depth -> 2depth -> File (xxxx).txt
                            string fullPath = Path.Combine(flowFolder, relativeFilePath); // 저장될 전체 경로(이 단계에서는 중간 폴더가 없을 수 있음, 만들어줘야함.)

                            // A name such as "../x.txt" resolves outside the target folder and is
                            // skipped, so it gets no entry in any of the parallel arrays.
                            if (!IsPathInsideFolder(flowFolder, fullPath))
                            {
                                LogManager.Instance.Write("File path is outside of the flow folder : " + content.FileInfoData.FileName);
                                continue;
                            }

                            // Only names with a folder part need directories. A failure here is
                            // logged and the loop continues, and the file creation below may then
                            // fall back to the timestamp name.
                            if (fileNamesInRelativePath.Count() > 1)
                            {
                                try
                                {
                                    string pathOnly = Path.GetDirectoryName(fullPath);

                                    if (!Directory.Exists(pathOnly))
                                    {
                                        Directory.CreateDirectory(pathOnly);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Instance.Write("Create Folder Failed Exception : " + ex.Message);
                                }
                            }

                            // A file already on disk at the path stored for this share id means
                            // the peer is sending it again. Folder files are looked up through
                            // their file data and single files through their notification.
                            bool isResendToRemote = false;
                            string notiDataFullPath = string.Empty;
                            if (isFolderTransfer)
                            {
                                var fileData = await NotificationDataManager.Instance.GetFileDataByShareId(content.ShareId);
                                if (fileData != null)
                                {
                                    notiDataFullPath = Path.Combine(fileData.ReceivedFolderPath, fileData.RelativeFilePath);
                                    LogManager.Instance.Write("ReceivedFolderPath : " + fileData.ReceivedFolderPath + " | RelativeFilePath : " + fileData.RelativeFilePath);
                                    LogManager.Instance.Write("notiDataFullPath : " + notiDataFullPath);
                                }
                            }
                            else
                            {
                                var notificationData = await NotificationDataManager.Instance.GetNotificationByShareId(content.ShareId, false);
                                if (notificationData != null)
                                    notiDataFullPath = Path.Combine(notificationData.ReceivedFolderPath, notificationData.RelativeFilePath);
                            }

                            if (String.IsNullOrEmpty(notiDataFullPath) == false)
                                isResendToRemote = File.Exists(notiDataFullPath);

                            long fileSize = 0;
                            if (isResendToRemote)
                            {
                                LogManager.Instance.Write("Resend Request - Exist File Path : " + notiDataFullPath);
                                fileSize = FileManager.GetFileSize(notiDataFullPath);
                                // An empty existing file is not reused. For a single file, an
                                // existing file whose size equals the announced size is not reused
                                // either, so only a partly received file is written into again.
                                // For folder files any non-empty existing file is reused.
                                if (fileSize == 0) isResendToRemote = false;

                                if (!isFolderTransfer)
                                {
                                    if (fileSize == content.FileInfoData.FileSize) isResendToRemote = false;
                                }
                            }

                            if (isResendToRemote)
                            {
                                receiveFilePath = notiDataFullPath;
                                LogManager.Instance.Write("Resend File Path : " + receiveFilePath);
                            }
                            else
                            {
                                try
                                {
                                    LogManager.Instance.Write("Source File Path : " + fullPath);
                                    // The name comes from
                                    // FileManager.GetFilePathWithoutDuplication. FileMode.Create
                                    // then makes an empty file at once, so the chosen name exists
                                    // on disk before any data arrives.
                                    receiveFilePath = FileManager.GetFilePathWithoutDuplication(fullPath);

                                    using (FileStream fs = new FileStream(receiveFilePath, FileMode.Create)) { /* create empty file. use using to close instantly */ }
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Instance.Write("Wrong file name!!! Exception : " + ex.Message);

                                    try
                                    {
                                        // The fallback keeps only the extension: "report.docx"
                                        // becomes the current tick count followed by ".docx". A
                                        // name with no dot keeps the whole name after the ticks
                                        // and the dot.
                                        string newFileName = DateTime.Now.Ticks.ToString() + "." + fileName.Split('.').Last(); // "1234567890.docx" or "프레젠테이션.pptx"

                                        string newFullPath = Path.Combine(Path.GetDirectoryName(fullPath), newFileName);
                                        receiveFilePath = FileManager.GetFilePathWithoutDuplication(newFullPath);

                                        using (FileStream fs = new FileStream(receiveFilePath, FileMode.Create)) { /* create empty file. use using to close instantly */ }
                                    }
                                    catch (Exception eEx)
                                    {
                                        LogManager.Instance.Write("Wrong file name!!! (Ticks) Exception : " + eEx.Message);
                                    }
                                }
                            }


                            // receiveFilePath is set as soon as a name is obtained, even if
                            // creating the file then fails. It is empty only when no name could be
                            // obtained; in that case the announced name, with any '/' parts, is
                            // used.
                            if (!String.IsNullOrEmpty(receiveFilePath))
                            {
                                fileName = Path.GetFileName(receiveFilePath); // 항상 new path이므로 new fileName으로 대체
                                LogManager.Instance.Write("Real File Path : " + receiveFilePath);

                                fileNames.Add(fileName);
                            }
                            else
                            {
                                fileName = content.FileInfoData.FileName;
                                LogManager.Instance.Write("Real File Name(2) : " + fileName);
                                fileNames.Add(fileName);
                            }

                            // The relative path keeps its folders but takes the final name, so if
                            // the placeholder for "All\sub\a.txt" was created as a2.txt, the entry
                            // becomes "All\sub\a2.txt".
                            relativeFilePaths.Add(Path.Combine(Path.GetDirectoryName(relativeFilePath), fileName)); // All_Files -> 1depth -> 2depth -> Modified.txt

                            totalFileSizes = totalFileSizes + content.FileInfoData.FileSize;
                            fileSizes.Add((ulong)content.FileInfoData.FileSize);
                            fileShareIds.Add(Guid.Parse(content.ShareId));

                            // A folder entry reuses the current folder unique id while its folder
                            // id matches the one recorded in folderShareId; otherwise a new Guid
                            // is made. A non-folder entry gets its own new Guid and clears the
                            // recorded folder.
                            if (isFolderTransfer)
                            {
                                if (string.IsNullOrEmpty(folderShareId))
                                    folderShareId = content.FolderShareId;

                                if (folderShareId != content.FolderShareId)
                                {
                                    folderUniqueId = Guid.Empty;
                                }

                                if (folderUniqueId == Guid.Empty)
                                {
                                    folderUniqueId = Guid.NewGuid();
                                }

                                folderShareIds.Add(Guid.Parse(content.FolderShareId));
                                uniqueIds.Add(folderUniqueId);
                            }
                            else
                            {
                                folderShareIds.Add(Guid.Empty);
                                if (folderUniqueId != Guid.Empty)
                                {
                                    folderUniqueId = Guid.Empty;
                                    folderShareId = string.Empty;
                                }

                                uniqueIds.Add(Guid.NewGuid());
                            }

                            // DROP entries carry an empty token and the drop folder. FILE entries
                            // carry the incoming folder token and an empty drop path. Free space
                            // below is checked on the folder chosen by the first entry.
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
                        }
                        break;
                    case "URL":
                        {
                            if (content.TextInfoData == null)
                                continue;

                            // The acknowledgement, sent with remain count -1, goes only to peers
                            // for which
                            // IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(10)
                            // holds. The content is passed to the app service in either case.
                            if (VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(10))
                            {
                                await SendTextUrlShareAcknowledge(content.ShareId);
                            }

                            await AppServiceManager.RunUrlTransferService(content.TextInfoData.Title, content.TextInfoData.Body, content.ShareId);
                        }
                        break;
                    case "TEXT":
                        {
                            if (content.TextInfoData != null)
                            {
                                if (VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(10))
                                {
                                    await SendTextUrlShareAcknowledge(content.ShareId);
                                }

                                await AppServiceManager.RunTextTransferService(content.TextInfoData.Title, content.TextInfoData.Body, content.ShareId);
                            }
                        }
                        break;
                }

            }

            // Skipped when every file entry was rejected or the batch held only text or URL.
            if (fileNames.Count > 0)
            {
                long freeSpace = 0;
                if (!string.IsNullOrEmpty(dropFolderPaths.FirstOrDefault()))
                {
                    freeSpace = FileManager.GetFreeSpace(FlowFolders.DropFolder);
                }
                else
                {
                    freeSpace = FileManager.GetFreeSpace(FlowFolders.IncomingFolder);
                }

                // isFolderTransfer is reused here as the join flag. It becomes true only if a
                // session is already sharing, free space exceeds the total announced size, and the
                // previous batch's first file is still in the in-progress list.
                var previousSharedContent = _inProgressFileList?.FirstOrDefault(x => x.ShareId == _previousFileShareId);
                isFolderTransfer = false;

                if (_isFileSharing && freeSpace > totalFileSizes) // in transferring state and store exist
                {
                    if (previousSharedContent != null)
                    {
                        isFolderTransfer = true;
                    }
                }

                await AppServiceManager.RunWiFiDirectFileReceivingService(string.Empty, string.Empty, createdTicks, fileNames.ToArray(), fileSizes.ToArray(), uniqueIds.ToArray(), fileShareIds.ToArray(),
                    folderShareIds.ToArray(), fileTokens.ToArray(), relativeFilePaths.ToArray(), dropFolderPaths.ToArray(), false, 0, isFolderTransfer);

                // When joining, the batch is registered with FlowSessionManager and started as a
                // receiving StartFileSharing call. The returned group id becomes the tag, so these
                // contracts get "Defer_" followed by that id as their group.
                if (isFolderTransfer)
                {
                    var groupId = FlowSessionManager.Instance.AddFileContentsData(createdTicks, fileNames, fileSizes, fileShareIds, folderShareIds, fileTokens,
                    uniqueIds, relativeFilePaths, dropFolderPaths, false);

                    await StartFileSharing(string.Empty, string.Empty, fileShareIds, folderShareIds, false, fileNames, fileSizes, relativeFilePaths, dropFolderPaths, new Point(-1, -1), uniqueIds, groupId);
                }

                // Recorded even when the batch did not join, so the next batch checks against this
                // one.
                _previousFileShareId = fileShareIds.FirstOrDefault().ToString();
            }
        }

        /// <summary>
        /// An empty id cancels everything. isSending is false on both paths, so no ShareStopCommand
        /// is sent back to the peer that asked for the stop.
        /// </summary>
        private async Task RunShareStopCommand(string shareId)
        {
            if (String.IsNullOrEmpty(shareId))
            {
                await CancelFileTransfer(string.Empty, null, false); // if old frameworks ver, there is no shareId param
            }
            else
            {
                await CancelFileTransfer(string.Empty, new List<string> { shareId }, false);
            }
        }

        /// <summary>
        /// Both paths are fully resolved and a separator is appended to the base, so for base
        /// "C:\Flow" the path "C:\Flow\..\x" resolves to "C:\x" and fails, and "C:\Flowx\a" fails
        /// as well. Comparison ignores case. An empty folder means the current directory, and any
        /// exception returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseFull += Path.DirectorySeparatorChar;

                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Path check Exception : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only receiving entries are passed to FileManager.RemoveZeroByteFile, with their
        /// destination paths. Source files of sending entries are never touched.
        /// </summary>
        private void RemoveZeroByteFiles(List<ShareContentsDataContract> shareContents)
        {
            foreach (var content in shareContents)
            {
                if (content.IsSending == false)
                    FileManager.RemoveZeroByteFile(content.FileInfoData.FilePath);
            }
        }
        
    }
}
