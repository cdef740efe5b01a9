/*
 * Listens for a peer on two TCP sockets and moves AES-CTR encrypted file content over one of them
 * in either direction. Opening and closing go through a task queue. The file-share listener binds
 * to a system-chosen port and announces it with SocketServerOpenedCommand. Once the peer connects,
 * the connection-check listener is opened and announced the same way, and a 30-second timer raises
 * ConnectionFailed if a connection does not arrive. A 4-byte read on the check socket acts as a
 * liveness probe that closes everything when it returns or fails. ReceiveFile and SendFile walk a
 * list of share items, wait on two AutoResetEvents that the Set*EventHandle methods signal for the
 * peer's start and completed handshakes, and report through ProgressChanged and Completed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Connection.Usb;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.Storage;
using Quavilor.Threading;

namespace Quavilor.ValnoRia.Notification.Connection
{
	/// <summary>
	/// Holds one data socket and one connection-check socket with their listeners, plus the
	/// handshake state that ReceiveFile and SendFile share with the Set*EventHandle callers.
	/// </summary>
	public class SocketController
	{
		/// <summary>
		/// Created lazily by the Instance getter on first access.
		/// </summary>
		private static SocketController _instance;

		/// <summary>
		/// Markers written to the log on entry to (IN) and exit from (OUT) the Queue* methods.
		/// </summary>
		private readonly string IN = "IN";

		private readonly string OUT = "OUT";

		/// <summary>
		/// Moves Connecting → Connected → ConnectionCheckSocketConnecting →
		/// ConnectionCheckSocketConnected as the two listeners accept, and back to Disconnected in
		/// CloseConnection.
		/// </summary>
		private SocketStatus _socketStatus;

		private StreamSocket _socket;

		private StreamSocketListener _socketListener;

		/// <summary>
		/// Socket accepted by the connection-check listener; CheckSocketConnection compares against
		/// it to tell whether it has been replaced since the read began.
		/// </summary>
		private StreamSocket _connectionCheckSocket;

		private StreamSocketListener _connectionCheckSocketListener;

		/// <summary>
		/// One timer field serves both listeners: each Open*Listener method overwrites it, and each
		/// connection-received handler cancels it.
		/// </summary>
		private ThreadPoolTimer _socketConnectionTimer;

		/// <summary>
		/// Milliseconds to wait for the peer to connect before ConnectionFailed is raised.
		/// </summary>
		private int _socketConnectionDelay = 30000;

		/// <summary>
		/// Port assigned by the system when the data listener binds; CloseConnection closes it on
		/// the USB link.
		/// </summary>
		private int _fileShareSocketPort;

		private int _fileShareConnectionCheckSocketPort;

		/// <summary>
		/// Pending StoreAsync of SendFile, kept so it can be cancelled once the transfer loop ends.
		/// </summary>
		private DataWriterStoreOperation _dataWriterStoreOperation;

		/// <summary>
		/// Pending LoadAsync of ReceiveFile, kept so it can be cancelled once the transfer loop
		/// ends.
		/// </summary>
		private DataReaderLoadOperation _dataReaderLoadOperation;

		/// <summary>
		/// Signalled by SetStartEventHandle when the peer's start command arrives, and by
		/// SetEventHandle to release a waiting transfer. Being auto-reset, each Set releases one
		/// WaitOne.
		/// </summary>
		private AutoResetEvent _startEventHandle = new AutoResetEvent(false);
		/// <summary>
		/// Signalled by SetCompletedEventHandle when the peer confirms a file, and by
		/// SetEventHandle to release a waiting transfer.
		/// </summary>
		private AutoResetEvent _completedEventHandle = new AutoResetEvent(false);

		/// <summary>
		/// Remaining-item count reported by the peer; passed to the Completed event when a transfer
		/// ends.
		/// </summary>
		private int _remainCount;

		/// <summary>
		/// Records that a start signal arrived. ResetEventHandle clears the event before each file,
		/// so ReceiveFile checks this flag first to avoid losing a start that came early.
		/// </summary>
		private bool _startCommandReceived;

		/// <summary>
		/// Records that a completed signal arrived; only set when SetCompletedEventHandle gets
		/// isSend true.
		/// </summary>
		private bool _completedCommandReceived;

		/// <summary>
		/// True only while CloseConnection runs; SendFile checks it to stop starting files or
		/// waiting for handshakes.
		/// </summary>
		private bool _isClosingConnection;

		/// <summary>
		/// Resume offset reported by the peer through SetStartEventHandle; SendFile zeroes it
		/// before each file's start wait and seeks to it afterwards.
		/// </summary>
		private long _offset;


		/// <summary>
		/// Open and close operations are routed through this queue by the Queue* methods.
		/// </summary>
		private TaskQueue _socketQueue = new TaskQueue(1);

		/// <summary>
		/// Returns the single instance, creating it on first use.
		/// </summary>
		public static SocketController Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new SocketController();
				}
				return _instance;
			}
		}

		public SocketStatus SocketStatus
		{
			get
			{
				return _socketStatus;
			}
			set
			{
				_socketStatus = value;
			}
		}

		/// <summary>
		/// Host name announced with both server-opened commands; set by OpenSocketListener, so the
		/// check listener must be opened after it.
		/// </summary>
		public string LocalHostName { get; private set; }

		/// <summary>
		/// Raised once the connection-check socket has been accepted, which IsConnected treats as
		/// fully connected.
		/// </summary>
		public event EventHandler Connected;

		/// <summary>
		/// Raised when a USB port cannot be opened or when the 30-second connection timer fires.
		/// </summary>
		public event EventHandler ConnectionFailed;

		/// <summary>
		/// Raised at the end of ReceiveFile or SendFile with the last item handled, its status, the
		/// peer's remain count and any failure reason.
		/// </summary>
		public event EventHandler<SocketCompletedEventArgs> Completed;

		/// <summary>
		/// Raised by OnProgressChanged, which throttles in-progress updates by whole-percent
		/// changes.
		/// </summary>
		public event EventHandler<SocketProgressChangedEventArgs> ProgressChanged;

		/// <summary>
		/// Opens a TCP listen forwarding on the USB link for the given port and returns whether
		/// that succeeded.
		/// </summary>
		private bool OpenUsbPort(int port)
		{
			LogManager.Instance.Write(string.Format("{0}", port));
			ConnectivityInfo conn = new ConnectivityInfo(CONN_TYPE.CONN_LISTEN, CONN_PROTO.CONN_PROTO_TCP, port);
			return ConnectivityWrapper.Instance.OpenConnection(ref conn);
		}

		/// <summary>
		/// Port 0 means no listener was ever bound, so nothing is closed for it.
		/// </summary>
		private void CloseUsbPort(int port)
		{
			if (port != 0)
			{
				LogManager.Instance.Write(string.Format("{0}", port));
				ConnectivityWrapper.Instance.CloseConnection(port);
			}
		}

		/// <summary>
		/// Binds the connection-check listener, opens its USB port when needed, and announces its
		/// port to the peer. Returns early after raising ConnectionFailed if the USB port cannot be
		/// opened, leaving the listener bound and the timer running.
		/// </summary>
		private async Task OpenConnectionCheckSocketListener()
		{
			LogManager.Instance.Write();
			_socketStatus = SocketStatus.ConnectionCheckSocketConnecting;

			_connectionCheckSocketListener = new StreamSocketListener();
			_connectionCheckSocketListener.ConnectionReceived += OnConnectionCheckSocketConnectionReceived;
			// Armed before binding, so the 30 seconds also cover the bind and the announcement.
			_socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick,
				TimeSpan.FromMilliseconds(_socketConnectionDelay));

			// An empty service name makes the system pick a free local port, read back below.
			await _connectionCheckSocketListener.BindServiceNameAsync(string.Empty);

			// Information is null only if binding produced no details, in which case the previous
			// port value is announced.
			if (_connectionCheckSocketListener.Information != null)
			{
				_fileShareConnectionCheckSocketPort = int.Parse(_connectionCheckSocketListener.Information.LocalPort);
				LogManager.Instance.Write(string.Format("_fileShareConnectionCheckSocketPort = {0}",
					_fileShareConnectionCheckSocketPort));
			}

			// Over USB the chosen port must also be forwarded before the peer can reach it.
			if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
			{
				bool openUsbPort = OpenUsbPort(_fileShareConnectionCheckSocketPort);
				if (openUsbPort == false)
				{
					LogManager.Instance.Write("USB open port failed");
					OnConnectionFailed();
					return;
				}
			}

			// Tells the peer which port to connect to for the connection check.
			await SocketServerOpenedCommand.Send(SocketServerType.FileShareConnectionCheck, LocalHostName,
				_fileShareConnectionCheckSocketPort);
		}

		/// <summary>
		/// Accepts the check socket, replacing any earlier one, then starts the liveness probe and
		/// raises Connected.
		/// </summary>
		private void OnConnectionCheckSocketConnectionReceived(StreamSocketListener sender,
			StreamSocketListenerConnectionReceivedEventArgs args)
		{
			LogManager.Instance.Write();
			// Cancels the timer first so it cannot raise ConnectionFailed after a successful
			// accept.
			StopSocketConnectionTimer();

			if (_connectionCheckSocket != null)
			{
				_connectionCheckSocket.Dispose();
				_connectionCheckSocket = null;
			}

			_socketStatus = SocketStatus.ConnectionCheckSocketConnected;
			_connectionCheckSocket = args.Socket;
			// Not awaited: the probe keeps reading in the background while Connected is raised
			// right away.
			CheckSocketConnection();
			OnConnected();
		}

		/// <summary>
		/// Binds the data listener and announces it to the peer; same steps and failure handling as
		/// OpenConnectionCheckSocketListener, with the file-share server type.
		/// </summary>
		private async Task OpenSocketListener(string hostName)
		{
			LogManager.Instance.Write();
			_socketStatus = SocketStatus.Connecting;
			_socketListener = new StreamSocketListener();
			_socketListener.ConnectionReceived += OnSocketConnectionReceived;
			_socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick,
				TimeSpan.FromMilliseconds(_socketConnectionDelay));
			// Stored here because OpenConnectionCheckSocketListener announces the same host name
			// later.
			LocalHostName = hostName;

			await _socketListener.BindServiceNameAsync(string.Empty);

			if (_socketListener.Information != null)
			{
				_fileShareSocketPort = int.Parse(_socketListener.Information.LocalPort);
				LogManager.Instance.Write(string.Format("_fileShareSocketPort = {0}", _fileShareSocketPort));
			}

			if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
			{
				bool openUsbPort = OpenUsbPort(_fileShareSocketPort);
				if (openUsbPort == false)
				{
					LogManager.Instance.Write("USB open port failed");
					OnConnectionFailed();
					return;
				}
			}

			// Announces the data port; the peer's connection then triggers
			// OnSocketConnectionReceived.
			await SocketServerOpenedCommand.Send(SocketServerType.FileShare, LocalHostName, _fileShareSocketPort);
		}

		/// <summary>
		/// Fires once after _socketConnectionDelay when no connection was received. It only raises
		/// ConnectionFailed; sockets stay open until a close is queued elsewhere.
		/// </summary>
		private async void _socketConnectionTimer_Tick(ThreadPoolTimer timer)
		{
			LogManager.Instance.Write();
			StopSocketConnectionTimer();
			OnConnectionFailed();
		}

		/// <summary>
		/// Cancels and clears the shared connection timer; does nothing when no timer is pending.
		/// </summary>
		private void StopSocketConnectionTimer()
		{
			LogManager.Instance.Write();
			if (_socketConnectionTimer != null)
			{
				_socketConnectionTimer.Cancel();
				_socketConnectionTimer = null;
			}
		}

		/// <summary>
		/// Takes the accepted socket as the data socket, disposing any earlier one, then queues
		/// opening the connection-check listener as the second step of the setup.
		/// </summary>
		private async void OnSocketConnectionReceived(StreamSocketListener sender,
			StreamSocketListenerConnectionReceivedEventArgs args)
		{
			LogManager.Instance.Write();
			StopSocketConnectionTimer();

			if (_socket != null)
			{
				_socket.Dispose();
				_socket = null;
			}

			_socketStatus = SocketStatus.Connected;
			_socket = args.Socket;
			await QueueOpenConnectionCheckSocketListener();
		}

		private void OnConnected()
		{
			Connected?.Invoke(this, null);
		}

		private void OnConnectionFailed()
		{
			ConnectionFailed?.Invoke(this, null);
		}

		private void OnCompleted(string groupId, List<ShareContentsDataContract> shareContents, string lastFileShareId,
			FileShareStatus lastFileShareStatus, int remoteRemainCount, FileShareFailedReason failedReason)
		{
			Completed?.Invoke(this,
				new SocketCompletedEventArgs(groupId, shareContents, lastFileShareId, lastFileShareStatus,
					remoteRemainCount, failedReason));
		}

		/// <summary>
		/// Filters progress reports before raising ProgressChanged. Only the Sending and Receiving
		/// statuses are throttled; every other status is passed through unchanged.
		/// </summary>
		private void OnProgressChanged(string fileName, string filePath, long totalBytes, long completedBytes,
			long previousCompletedBytes, string groupId, string shareId, FileShareStatus status,
			bool needToSendStartCommand, bool needToSendCompletedCommand, string contentType = "FILE",
			string folderShareId = "", long folderTotalBytes = 0, long folderCompletedBytes = 0,
			long folderPreviousCompletedBytes = 0,
			FileShareStatus folderStatus = FileShareStatus.None, long offset = 0)
		{
			// A start or completed handshake flag forces a report even when the percentage has not
			// moved.
			if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
			{
				bool needToNotify = needToSendStartCommand || needToSendCompletedCommand;

				// For a standalone file the file's own percentage decides, and the folder fields
				// are sent blank.
				if (string.IsNullOrEmpty(folderShareId))
				{
					if (NeedUpdate(totalBytes, completedBytes, previousCompletedBytes) || needToNotify)
					{
						ProgressChanged?.Invoke(this,
							new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId,
								shareId, status, needToSendStartCommand, needToSendCompletedCommand, contentType, offset,
								string.Empty, 0, 0, FileShareStatus.None));
					}
				}
				else
				{
					// For an item in a folder the folder percentage decides, and a report is also
					// forced when the file itself has just finished.
					if (NeedUpdate(folderTotalBytes, folderCompletedBytes, folderPreviousCompletedBytes) ||
					    needToNotify ||
					    totalBytes == completedBytes)
					{
						ProgressChanged?.Invoke(this,
							new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId,
								shareId, status, needToSendStartCommand, needToSendCompletedCommand, contentType, offset,
								folderShareId, folderTotalBytes, folderCompletedBytes, folderStatus));
					}
				}
			}
			else
			{
				// Failure, completion and other non-transfer statuses always reach listeners so
				// they can update final state.
				ProgressChanged?.Invoke(this,
					new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId, shareId,
						status, needToSendStartCommand, needToSendCompletedCommand, contentType, offset, folderShareId,
						folderTotalBytes, folderCompletedBytes, folderStatus));
			}
		}

		/// <summary>
		/// Waits for up to 4 bytes on the check socket; any completion of the read, data or error,
		/// is treated as the end of the link. The close is queued only if the check socket is still
		/// the one that was read, so a probe for a replaced socket ends quietly.
		/// </summary>
		public async Task CheckSocketConnection()
		{
			bool isError = true;
			var checkSocket = _connectionCheckSocket;
			try
			{
				// The bytes read are not inspected; only the completion of the read matters.
				var ibuffer = new Windows.Storage.Streams.Buffer(4);
				await checkSocket.InputStream.ReadAsync(ibuffer, 4, InputStreamOptions.None);
				isError = false;
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Socket was closed! : " + e.ToString());
			}

			LogManager.Instance.Write("isError : " + isError);
			if (checkSocket == _connectionCheckSocket)
			{
				await QueueCloseConnection();
			}
		}

		/// <summary>
		/// True only when a data socket exists and the check socket has been accepted; the
		/// Connecting states return false.
		/// </summary>
		public bool IsConnected()
		{
			LogManager.Instance.Write();
			if (_socket != null && _socketStatus == SocketStatus.ConnectionCheckSocketConnected)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Clears both handshake flags and the remain count, then signals both events so that any
		/// transfer blocked in WaitOne wakes and finds the flags unset. The result reflects the
		/// last Set attempted, or false if an exception occurred.
		/// </summary>
		public bool SetEventHandle()
		{
			bool result = false;
			try
			{
				_startCommandReceived = false;
				_completedCommandReceived = false;
				_remainCount = 0;

				if (_startEventHandle != null)
				{
					result = _startEventHandle.Set();

					if (result == false)
					{
						LogManager.Instance.Write("_startEventHandle AutoResetEvent Set failed");
					}
				}

				if (_completedEventHandle != null)
				{
					result = _completedEventHandle.Set();

					if (result == false)
					{
						LogManager.Instance.Write("_completedEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception error)
			{
				LogManager.Instance.Write("Exception : " + error.Message);
			}
			return result;
		}

		/// <summary>
		/// Called when the peer's start command arrives: records its resume offset and remain
		/// count, marks the start as received, then wakes a waiting transfer.
		/// </summary>
		public bool SetStartEventHandle(long offset, int remainCount)
		{
			bool result = false;
			try
			{
				// Zero leaves any earlier offset in place; SendFile clears _offset itself before
				// each file.
				if (offset != 0)
				{
					_offset = offset;
				}
				
				_startCommandReceived = true;
				_remainCount = remainCount;

				if (_startEventHandle != null)
				{
					result = _startEventHandle.Set();

					if (result == false)
					{
						LogManager.Instance.Write("_startEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception error)
			{
				LogManager.Instance.Write("Exception : " + error.Message);
			}
			return result;
		}

		/// <summary>
		/// Called when the peer confirms a file. The completed flag is raised only when isSend is
		/// true, while the remain count and the event are updated in every case; isSuccess and
		/// shareId are not read here.
		/// </summary>
		public bool SetCompletedEventHandle(bool isSuccess, string shareId, bool isSend, int remainCount)
		{
			bool result = false;
			try
			{
				if (isSend == true)
				{
					_completedCommandReceived = true;
				}

				_remainCount = remainCount;

				if (_completedEventHandle != null)
				{
					result = _completedEventHandle.Set();

					if (result == false)
					{
						LogManager.Instance.Write("_completedEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception error)
			{
				LogManager.Instance.Write("Exception : " + error.Message);
			}
			return result;
		}

		/// <summary>
		/// Returns true when the whole-number percentage has risen since the last report. Integer
		/// division runs before Math.Round, so percentages are truncated: for total 1000, previous
		/// 123 and completed 129 both give 12 and the result is false; completed 130 gives 13 and
		/// true. A zero total or zero completed count always returns true.
		/// </summary>
		private bool NeedUpdate(long totalBytes, long completedBytes, long previousCompletedBytes)
		{
			if (totalBytes > 0 && completedBytes > 0)
			{
				// A previous value of -1, used for the first chunk, gives (-100)/total, which
				// truncates to 0 for any total above 100.
				int previousCompletedBytesPercent =
					(int) Math.Round(Convert.ToDouble((previousCompletedBytes * 100) / totalBytes));
				int completedBytesPercent =
					(int) Math.Round(Convert.ToDouble((completedBytes * 100) / totalBytes));

				if (previousCompletedBytesPercent >= completedBytesPercent)
				{
					return false;
				}
			}

			return true;
		}
		
		/// <summary>
		/// Receives every item of shareContents in order over the data socket, appending decrypted
		/// bytes to files that must already exist. For each item it waits for the peer's start,
		/// reads until the file size is reached, then waits for the peer's completed signal. It
		/// raises Completed once at the end, after cleanup.
		/// </summary>
		public async Task ReceiveFile(List<ShareContentsDataContract> shareContents)
		{
			LogManager.Instance.Write();
			var currentShareContents = new List<ShareContentsDataContract>(shareContents);
			// Expects a non-empty list; the group id of the first item is used for every report.
			var currentGroupId = currentShareContents.FirstOrDefault().GroupId;
			var currentFileName = string.Empty;
			var currentFilePath = string.Empty;
			var currentFileSize = 0L;
			var currentShareId = string.Empty;
			var currentUniqueId = Guid.Empty;
			var completedStatus = FileShareStatus.None;
			var failedReason = FileShareFailedReason.None;
			var currentContentType = string.Empty;
			var currentFolderShareId = string.Empty;
			var folderSize = 0L;
			var failedStatus = FileShareStatus.None;
			var isCanceled = false;
			var isClosedByPeer = false;
			
			// A completed signal that arrived before this call keeps its remain count; otherwise
			// the count starts at 0.
			if (_completedCommandReceived == false)
			{
				_remainCount = 0;
			}
			
			// A single cipher spans all files of this call, created from the authenticated
			// device's session key.
			byte[] key = AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey;
			AesCtrNoPaddingCipher aesctrCipher = new AesCtrNoPaddingCipher(key);

			DataReader dataReader = new DataReader(_socket.InputStream);

			LogManager.Instance.Write($"currentGroupId : {currentGroupId}");
			var elapsedTime = new Stopwatch();
			var previousCompletedBytes = 0L;
			var progressValue = 0L;

			try
			{
				// Partial lets LoadAsync return as soon as some bytes are available, so readLength
				// can be smaller than requested.
				dataReader.InputStreamOptions = InputStreamOptions.Partial;
				dataReader.ByteOrder = ByteOrder.LittleEndian;

				ulong readLength = 0;
				var previousCompletedBytesForFolder = 0L;
				var tempPreviousCompletedBytesForFolder = -1L;
				var updatedCompletedBytes = 0L;
				var tempPreviousCompletedBytes = -1L;
				// Largest number of bytes requested per LoadAsync.
				uint bufferSize = 512000;
				var closedByUser = false;

				elapsedTime.Start();
	
				foreach (var file in currentShareContents)
				{
					previousCompletedBytes = 0;
					progressValue = 0;
					isClosedByPeer = false;

					// Any earlier user close, decryption failure or handshake timeout stops the
					// whole list here.
					if (_socketListener == null || _socket == null || closedByUser || isCanceled)
					{
						break;
					}

					// Clears stale signals from the previous file; an early start is still seen
					// through _startCommandReceived.
					ResetEventHandle();
					readLength = 0;

					if (string.IsNullOrEmpty(file.FolderShareId) == false)
					{
						// A new folder id resets the folder counters; consecutive items of the
						// same folder keep accumulating.
						if (currentFolderShareId != file.FolderShareId)
						{
							currentFolderShareId = file.FolderShareId;
							folderSize = 0;
							previousCompletedBytesForFolder = 0;
							tempPreviousCompletedBytesForFolder = -1;
						}
						var notification = await NotificationDataManager.Instance.GetNotification(file.UniqueId);
						
						LogManager.Instance.Write($"Folder Share ID : {notification?.ShareID}, Status : {notification?.FileTransferStatus}");
						// Items already marked as failed for this folder are skipped without a
						// handshake.
						if (notification?.FileTransferStatus == FileShareStatus.ReceivingFailed)
						{
							continue;
						}

						// Folder size is the sum of all list items with this folder id, computed
						// once per folder.
						if (folderSize == 0)
						{
							folderSize = GetFolderSize(currentShareContents, file.FolderShareId);
						}
					}
					else
					{
						currentFolderShareId = string.Empty;
						folderSize = 0;
						previousCompletedBytesForFolder = 0;
						tempPreviousCompletedBytesForFolder = -1;
					}

					currentFileSize = file.FileInfoData.FileSize;
					updatedCompletedBytes = 0;
					tempPreviousCompletedBytes = -1;
					currentFileName = file.FileInfoData.FileName;
					currentFilePath = file.FileInfoData.FilePath;
					currentShareId = file.ShareId;
					currentUniqueId = file.UniqueId;
					currentContentType = file.ContentType;

					LogManager.Instance.Write($"Receive : {currentFilePath}");

					// The target file must already exist; if it is missing the failure is
					// reported, the connection is closed and no further items are received.
					if (FileManager.IsFileExist(currentFilePath) == false)
					{
						OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
							tempPreviousCompletedBytes,
							currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, true, currentContentType,
							currentFolderShareId,
							folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
							FileShareStatus.ReceivingFailed);
						if (_socket != null)
						{
							await QueueCloseConnection();
						}

						break;
					}

					// Only items still present in ShareManager's in-progress list and not marked
					// failed are received; others are skipped.
					var itemsToDelete = ShareManager.Instance.InProgressFileList
						.FirstOrDefault(x => x.UniqueId == currentUniqueId);
					if (itemsToDelete != null)
					{
						if (itemsToDelete.FileStatus == FileShareStatus.ReceivingFailed)
						{
							LogManager.Instance.Write(
								$"This Item({currentUniqueId}) is already canceled or removed(resend)");
							continue;
						}
					}
					else
					{
						LogManager.Instance.Write(
							$"Can find {currentUniqueId} in InProgressFileList");
						continue;
					}

					file.FileStatus = FileShareStatus.Receiving;
					completedStatus = file.FileStatus;
					// Resume support: bytes already in the file count as received and new data is
					// appended. For example, a 1,200,000-byte file that already holds 300,000
					// bytes starts with 900,000 remaining.
					var offset = new FileInfo(currentFilePath).Length;

					if (offset != 0)
					{
						LogManager.Instance.Write($"offset : {offset}");
					}

					// A start that arrived before the wait is consumed here and reported with the
					// start flag and the resume offset.
					if (_startCommandReceived)
					{
						LogManager.Instance.Write("_startCommandReceived true");

						_startCommandReceived = false;
						OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
							tempPreviousCompletedBytes,
							currentGroupId, currentShareId, FileShareStatus.Receiving, true, false, currentContentType,
							currentFolderShareId,
							folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
							FileShareStatus.Receiving, offset);
					}
					else
					{
						LogManager.Instance.Write("Start WaitOne In");
						// Up to 20 seconds for the peer's start; a timeout sets the failure reason
						// and ends the whole list.
						var result = _startEventHandle.WaitOne(TimeSpan.FromSeconds(20));
						LogManager.Instance.Write("Start WaitOne Out");

						if (result == false)
						{
							failedReason = FileShareFailedReason.SendFileTransferStartFailed;
							break;
						}
						else
						{
							if (_startCommandReceived)
							{
								LogManager.Instance.Write("_startCommandReceived true");
								_startCommandReceived = false;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
									tempPreviousCompletedBytes, currentGroupId,
									currentShareId, FileShareStatus.Receiving, true, false, currentContentType,
									currentFolderShareId,
									folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									FileShareStatus.Receiving, offset);
							}
						}
					}

					// Counts the resumed bytes for both the file and its folder before any new
					// data arrives.
					updatedCompletedBytes += offset;
					previousCompletedBytesForFolder += offset;

					// Append mode writes after the existing bytes, matching the offset counted
					// above.
					using (FileStream fileStream = new FileStream(currentFilePath, FileMode.Append, FileAccess.Write,
						System.IO.FileShare.ReadWrite))
					{
						while (true)
						{
							if (_socketListener == null || _socket == null)
							{
								LogManager.Instance.Write("_socket or _socketListener is null");
								file.FileStatus = FileShareStatus.ReceivingFailed;
								completedStatus = file.FileStatus;
								failedStatus = FileShareStatus.ReceivingFailed;
								
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1,
									currentGroupId, currentShareId, FileShareStatus.ReceivingFailed,
									false, false, currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								isClosedByPeer = true;
								break;
							}

							// Requests at most bufferSize bytes and never more than the file still
							// needs, so bytes of the next file are not consumed. A 1,200,000-byte
							// file from zero loads 512,000, 512,000 and then 176,000.
							var remainLength = currentFileSize - updatedCompletedBytes;

							if (remainLength >= bufferSize)
							{
								_dataReaderLoadOperation =
									dataReader.LoadAsync(bufferSize) as DataReaderLoadOperation;
								readLength = await _dataReaderLoadOperation;
							}
							else if (remainLength > 0)
							{
								_dataReaderLoadOperation = dataReader.LoadAsync((uint) remainLength) as DataReaderLoadOperation;
								readLength = await _dataReaderLoadOperation;
							}
							else
							{
								LogManager.Instance.Write($"received already same file. (File Path : {currentFilePath})");
								file.FileStatus = FileShareStatus.Receiving;
								completedStatus = file.FileStatus;
								failedStatus = FileShareStatus.Receiving;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
									updatedCompletedBytes, tempPreviousCompletedBytes - 1,
									currentGroupId,
									currentShareId, FileShareStatus.Receiving, false, false, currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								isClosedByPeer = true;

								break;
							}

							// A zero-length load means the stream ended.
							if (readLength == 0)
							{
								// The stream ended before the file was complete: the item fails,
								// closedByUser stops the list and the connection is closed. The
								// item is not counted as closed by the peer, so its completed
								// handshake is skipped.
								if (currentFileSize != updatedCompletedBytes)
								{
									LogManager.Instance.Write(
										$"readBytesLength is 0. (currentFileSize : {currentFileSize}, receivedBytes : {updatedCompletedBytes})");
									closedByUser = true;
									file.FileStatus = FileShareStatus.ReceivingFailed;
									completedStatus = file.FileStatus;
									file.FileStatus = FileShareStatus.ReceivingFailed;
									OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
										0, -1,
										currentGroupId, currentShareId, FileShareStatus.ReceivingFailed,
										false, true, currentContentType,
										currentFolderShareId, folderSize,
										previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
										failedStatus);
									if (_socket != null)
									{
										await QueueCloseConnection();
									}
								}
								else
								{
									LogManager.Instance.Write(
										$"readBytesLength is 0. currentFileSize, receivedBytes (same) : {currentFileSize})");
									file.FileStatus = FileShareStatus.Receiving;
									completedStatus = file.FileStatus;
									failedStatus = FileShareStatus.Receiving;
									OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
										updatedCompletedBytes,
										tempPreviousCompletedBytes - 1, currentGroupId,
										currentShareId, FileShareStatus.Receiving, false, false, currentContentType,
										currentFolderShareId, folderSize,
										previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
										failedStatus);
									isClosedByPeer = true;
								}

								break;
							}

							// ReadBytes fills the array completely, so the array is sized to
							// exactly the bytes that were loaded.
							byte[] dataBuffer = new byte[readLength];
							dataReader.ReadBytes(dataBuffer);

							updatedCompletedBytes += (long) readLength;
							previousCompletedBytesForFolder += (long) readLength;

							// The chunk that completes the file is decrypted with DecryptData;
							// earlier chunks use DecryptPartialData.
							if (updatedCompletedBytes == currentFileSize)
							{
								dataBuffer = aesctrCipher.DecryptData(dataBuffer);
							}
							else
							{
								dataBuffer = aesctrCipher.DecryptPartialData(dataBuffer);
							}

							// A null result from decryption ends the item and the list, and closes
							// the connection.
							if (dataBuffer == null)
							{
								LogManager.Instance.Write("Decrypt failed");
								closedByUser = true;
								file.FileStatus = FileShareStatus.ReceivingFailed;
								completedStatus = file.FileStatus;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
									0, -1,
									currentGroupId, currentShareId, FileShareStatus.ReceivingFailed,
									false, true, currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								if (_socket != null)
								{
									await QueueCloseConnection();
								}
								break;
							}

							await fileStream.WriteAsync(dataBuffer, 0, dataBuffer.Length);

							// The file is complete: it is marked as still Receiving, and the
							// Received status is reported only after the peer's completed
							// handshake below.
							if (updatedCompletedBytes == currentFileSize)
							{
								file.FileStatus = FileShareStatus.Receiving;
								completedStatus = file.FileStatus;
								failedStatus = FileShareStatus.Receiving;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
									tempPreviousCompletedBytes,
									currentGroupId,
									currentShareId, FileShareStatus.Receiving, false, false, currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								isClosedByPeer = true;

								break;
							}
							else
							{
								completedStatus = Data.FileShareStatus.Receiving;
								failedStatus = FileShareStatus.Receiving;
								
								// previousCompletedBytes holds an elapsed-time stamp in
								// milliseconds here, not a byte count; it is reset to 0 for each
								// file.
								progressValue = elapsedTime.ElapsedMilliseconds;
								
								// Wait 3 milliseconds after update.
								if (previousCompletedBytes == 0 || (progressValue - previousCompletedBytes) > 3)
								{
									previousCompletedBytes = progressValue;
									OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
										updatedCompletedBytes,
										tempPreviousCompletedBytes, currentGroupId,
										currentShareId, Data.FileShareStatus.Receiving, false, false,
										currentContentType,
										currentFolderShareId, folderSize,
										previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
										failedStatus);
								}
								
								tempPreviousCompletedBytes = updatedCompletedBytes;
								tempPreviousCompletedBytesForFolder = previousCompletedBytesForFolder;
							}
						}
					}

					// Items that ended with a failure that stopped the list (isClosedByPeer false)
					// skip the completed handshake; the next iteration then breaks out.
					if (isClosedByPeer == false)
					{
						continue;
					}

					// DROP items get a PNG thumbnail named after their share id in the local
					// folder.
					if (currentContentType == "DROP")
					{
						ImageUtility.SaveThumbnail(currentFilePath,
							Path.Combine(FlowFolders.LocalFolder, currentShareId + ".png"));
					}

					// A completed signal that arrived during the transfer is consumed here instead
					// of waiting.
					if (_completedCommandReceived)
					{
						LogManager.Instance.Write("_completedCommandReceived true");
						_completedCommandReceived = false;

						var status = completedStatus == FileShareStatus.ReceivingFailed
							? FileShareStatus.ReceivingFailed
							: FileShareStatus.Received;
						var tempFailedStatus = completedStatus == FileShareStatus.ReceivingFailed
							? FileShareStatus.ReceivingFailed
							: FileShareStatus.Complete;
						// The folder status becomes Received when the folder byte count reaches
						// the folder size. For example, a folder of files of 100, 200 and 300
						// bytes has size 600, so only the third file reports the folder as
						// Received; the first two report Complete.
						if (status == FileShareStatus.Received &&
						    folderSize == previousCompletedBytesForFolder)
						{
							tempFailedStatus = FileShareStatus.Received;
						}
						// A 200 ms pause before the final report of each item.
						await Task.Delay(200);
						OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
							tempPreviousCompletedBytes, currentGroupId,
							currentShareId, status, false, true, currentContentType, currentFolderShareId,
							folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
							tempFailedStatus);
					}
					else
					{
						LogManager.Instance.Write("Completed WaitOne In");
						// Up to 20 seconds for the peer's completed signal; a timeout cancels the
						// rest of the list.
						var result = _completedEventHandle.WaitOne(TimeSpan.FromSeconds(20));
						LogManager.Instance.Write("Completed WaitOne Out");
						
						if (result == false)
						{
							isCanceled = true;
							failedReason = FileShareFailedReason.ReceiveFileTransferCompletedFailed;
						}
						else
						{
							if (_completedCommandReceived)
							{
								LogManager.Instance.Write("_completedCommandReceived true after waiting");
								_completedCommandReceived = false;

								var status = completedStatus == FileShareStatus.ReceivingFailed
									? FileShareStatus.ReceivingFailed
									: FileShareStatus.Received;
								var tempFailedStatus = completedStatus == FileShareStatus.ReceivingFailed
									? FileShareStatus.ReceivingFailed
									: FileShareStatus.Complete;
								if (status == FileShareStatus.Received &&
								    folderSize == previousCompletedBytesForFolder)
								{
									tempFailedStatus = FileShareStatus.Received;
								}				
								await Task.Delay(200);
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
									tempPreviousCompletedBytes, currentGroupId,
									currentShareId, status, false, true, currentContentType, currentFolderShareId,
									folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									tempFailedStatus);
							}
						}
					}
				}

				// Detaching before the reader is disposed in finally keeps the socket's input
				// stream open.
				dataReader.DetachStream();
			}
			catch (Exception e)
			{
				// On any exception the item being received is marked failed; a DROP thumbnail is
				// still attempted, the completed handshake is drained, the failure is reported and
				// the connection is closed.
				var itemsToDelete = currentShareContents?.FirstOrDefault(x => x.ShareId == currentShareId);
				if (itemsToDelete != null)
				{
					itemsToDelete.FileStatus = FileShareStatus.ReceivingFailed;
				}

				if (currentContentType == "DROP")
				{
					ImageUtility.SaveThumbnail(currentFilePath,
						Path.Combine(FlowFolders.LocalFolder, currentShareId + ".png"));
				}

				if (_completedCommandReceived)
				{
					LogManager.Instance.Write("Exception - _completedCommandReceived true");
					_completedCommandReceived = false;
				}
				else
				{
					LogManager.Instance.Write("Exception - Completed WaitOne In");
					// Still waits up to 20 seconds for the completed signal so a late signal does
					// not remain for a later transfer.
					var result = _completedEventHandle.WaitOne(TimeSpan.FromSeconds(20));
					LogManager.Instance.Write("Exception - Completed WaitOne Out");
					if (result == false)
					{
						LogManager.Instance.Write("Exception - Failed WaitOne");
						failedReason = FileShareFailedReason.ReceiveFileTransferCompletedFailed;
					}

					if (_completedCommandReceived)
					{
						LogManager.Instance.Write("Exception - _completedCommandReceived true after waiting");
						_completedCommandReceived = false;
					}
				}
				await Task.Delay(200);
				// Reported with zero bytes and a -1 previous value so the failure is not filtered
				// out.
				OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId,
					currentShareId,
					FileShareStatus.ReceivingFailed, false, true, currentContentType, currentFolderShareId, folderSize,
					0, -1, FileShareStatus.ReceivingFailed);

				if (_socket != null)
				{
					await QueueCloseConnection();
				}

				LogManager.Instance.Write("Exception : " + e.ToString());
			}
			finally
			{
				elapsedTime.Stop();
				dataReader?.Dispose();
			}

			try
			{
				// Cancels any load still pending after the loop so it does not keep a read open on
				// the socket.
				if (_dataReaderLoadOperation != null)
				{
					_dataReaderLoadOperation.Cancel();
					_dataReaderLoadOperation = null;
				}
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("_dataReaderLoadOperation Exception : " + e.Message);
				_dataReaderLoadOperation = null;
			}


			LogManager.Instance.Write($"remote remain count : {_remainCount}");
			// Reports the last item processed, its status, the peer's remain count and the failure
			// reason, whether the loop finished or stopped early.
			OnCompleted(currentGroupId, currentShareContents, currentShareId, completedStatus, _remainCount, failedReason);
		}

		/// <summary>
		/// Sends each item of shareContents in order: it raises a start report, waits for the
		/// peer's start, streams the encrypted file from the peer's offset, then waits for the
		/// peer's completed signal. Temporary files are deleted once sent, and Completed is raised
		/// once at the end.
		/// </summary>
		public async Task SendFile(List<ShareContentsDataContract> shareContents)
		{
			LogManager.Instance.Write();
			var currentShareContents = new List<ShareContentsDataContract>(shareContents);
			var currentGroupId = currentShareContents.FirstOrDefault().GroupId;
			var currentFileName = string.Empty;
			var currentFilePath = string.Empty;
			var currentFileSize = 0L;
			var currentShareId = string.Empty;
			var currentUniqueId = Guid.Empty;
			var completedStatus = FileShareStatus.None;
			var failedReason = FileShareFailedReason.None;
			var currentContentType = string.Empty;
			var currentFolderShareId = string.Empty;
			var folderSize = 0L;
			var failedStatus = FileShareStatus.None;
			var isCanceled = false;

			// Unlike ReceiveFile, the remain count always starts at 0 for a send.
			_remainCount = 0;
			var isClosedByMe = false;
			byte[] key = AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey;
			AesCtrNoPaddingCipher aesctrCipher = new AesCtrNoPaddingCipher(key);

			DataWriter dataWriter = new DataWriter(_socket.OutputStream);

			try
			{
				var previousCompletedBytesForFolder = 0L;
				var tempPreviousCompletedBytesForFolder = -1L;
				var updatedCompletedBytes = 0L;
				var tempPreviousCompletedBytes = -1L;

				var sentCount = 0;
				
				foreach (var file in currentShareContents)
				{
					// A close in progress, a lost socket or a completed-handshake timeout stops
					// the list here.
					if (_socketListener == null || _socket == null || _isClosingConnection || isCanceled)
					{
						break;
					}

					// Clearing both events before the start report is raised means that a signal
					// set after this point stays pending for the WaitOne below.
					ResetEventHandle();
					isClosedByMe = false;
					if (string.IsNullOrEmpty(file.FolderShareId) == false)
					{
						if (currentFolderShareId != file.FolderShareId)
						{
							currentFolderShareId = file.FolderShareId;
							folderSize = 0;
							previousCompletedBytesForFolder = 0;
							tempPreviousCompletedBytesForFolder = -1;
						}

						var notification = await NotificationDataManager.Instance.GetNotification(file.UniqueId);

						if (notification?.FileTransferStatus == FileShareStatus.SendingFailed)
						{
							continue;
						}

						if (folderSize == 0)
						{
							folderSize = GetFolderSize(currentShareContents, file.FolderShareId);
						}
					}
					else
					{
						currentFolderShareId = string.Empty;
						folderSize = 0;
						previousCompletedBytesForFolder = 0;
						tempPreviousCompletedBytesForFolder = -1;
					}

					currentFileSize = file.FileInfoData.FileSize;
					updatedCompletedBytes = 0;
					tempPreviousCompletedBytes = -1;
					currentFileName = file.FileInfoData.FileName;
					currentFilePath = file.FileInfoData.FilePath;
					currentShareId = file.ShareId;
					currentUniqueId = file.UniqueId;
					currentContentType = file.ContentType;

					// Zero-byte files are reported as SendingFailed and skipped without a
					// handshake.
					if (file.FileInfoData.FileSize == 0)
					{
						file.FileStatus = FileShareStatus.SendingFailed;
						failedStatus = FileShareStatus.SendingFailed;
						OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
							tempPreviousCompletedBytes, currentGroupId,
							currentShareId, FileShareStatus.SendingFailed, false, false, currentContentType,
							currentFolderShareId,
							folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
							failedStatus);
						continue;
					}
					
					var itemsToDelete = ShareManager.Instance.InProgressFileList
						.FirstOrDefault(x => x.UniqueId == currentUniqueId);
					if (itemsToDelete != null)
					{
						if (itemsToDelete.FileStatus == FileShareStatus.SendingFailed)
						{
							LogManager.Instance.Write(
								$"This Item({currentUniqueId}) is already canceled or removed(resend)");
							continue;
						}
					}
					else
					{
						LogManager.Instance.Write(
							$"Can find {currentUniqueId} in InProgressFileList");
						continue;
					}

					// Cleared so that only an offset delivered with this file's start signal is
					// used.
					_offset = 0;

					file.FileStatus = FileShareStatus.Sending;
					completedStatus = file.FileStatus;
					failedStatus = FileShareStatus.Sending;
					
					// The start flag on this report marks the point where the peer is asked to
					// start; the loop then waits for its reply.
					OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
						tempPreviousCompletedBytes,
						currentGroupId,
						currentShareId, Data.FileShareStatus.Sending, true, false, currentContentType,
						currentFolderShareId, folderSize,
						previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
						failedStatus);

					LogManager.Instance.Write("Start WaitOne In");
					// Up to 20 seconds for the peer's start; a timeout sets the failure reason and
					// ends the list.
					var result = _startEventHandle.WaitOne(TimeSpan.FromSeconds(20));
					LogManager.Instance.Write("Start WaitOne Out");

					if (result == false)
					{
						failedReason = FileShareFailedReason.SendFileTransferStartFailed;
						break;
					}

					using (FileStream fileStream = new FileStream(file.FileInfoData.FilePath, FileMode.Open,
						FileAccess.Read, System.IO.FileShare.ReadWrite))
					{
						ulong totalWriteLength = 0;
						byte[] readBuffer = new byte[512000];
						int readBytesLength;
						// A nonzero offset from the peer resumes the transfer: those bytes count
						// as already sent.
						if (_offset != 0)
						{
							updatedCompletedBytes += _offset;
							previousCompletedBytesForFolder += _offset;
							// The peer already holds the whole file: the item counts as sent,
							// completion is reported and the completed handshake is awaited
							// without sending any data.
							if (_offset == currentFileSize)
							{
								LogManager.Instance.Write("_offset == currentFileSize");
								sentCount++;
								LogManager.Instance.Write("- Sent file Count: " + sentCount.ToString());

								file.FileStatus = FileShareStatus.Sending;
								completedStatus = file.FileStatus;
								failedStatus = FileShareStatus.Sending;
								
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
									updatedCompletedBytes,
									tempPreviousCompletedBytes, currentGroupId,
									currentShareId, Data.FileShareStatus.Sending, false, true, currentContentType,
									currentFolderShareId,
									folderSize, previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								isClosedByMe = true;
								LogManager.Instance.Write("Completed WaitOne In");
								if (!_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)))
								{
									isCanceled = true;
									failedReason = FileShareFailedReason.SendFileTransferCompletedFailed;
								}

								LogManager.Instance.Write("Completed WaitOne Out");
								continue;
							}

							// Starts reading after the bytes the peer already has;
							// totalWriteLength begins at the offset so the final-chunk test still
							// compares against the full file length.
							fileStream.Seek(_offset, SeekOrigin.Begin);
							totalWriteLength = (ulong) _offset;
						}

						while (true)
						{
							// Reads up to 512,000 bytes per pass; a 1,200,000-byte file from zero
							// yields 512,000, 512,000 and 176,000.
							readBytesLength = await fileStream.ReadAsync(readBuffer, 0, readBuffer.Length);

							if (readBytesLength <= 0)
							{
								LogManager.Instance.Write("no read buffer");
								isClosedByMe = true;
								break;
							}

							if (_socketListener == null || _socket == null)
							{
								file.FileStatus = FileShareStatus.SendingFailed;
								completedStatus = file.FileStatus;
								failedStatus = FileShareStatus.SendingFailed;
								
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
									0, -1,
									currentGroupId, currentShareId, FileShareStatus.SendingFailed, false, false,
									currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								isClosedByMe = true;
								break;
							}

							// Copies only the bytes read, so the last short chunk is not padded
							// with stale buffer contents.
							var writeBuffer = new byte[readBytesLength];
							Array.Copy(readBuffer, writeBuffer, readBytesLength);
							totalWriteLength += (ulong) readBytesLength;

							// The chunk that reaches the end of the file is encrypted with
							// EncryptData; earlier chunks use EncryptPartialData.
							if ((long) totalWriteLength == fileStream.Length)
							{
								writeBuffer = aesctrCipher.EncryptData(writeBuffer);
							}
							else
							{
								writeBuffer = aesctrCipher.EncryptPartialData(writeBuffer);
							}

							dataWriter.WriteBytes(writeBuffer);
							_dataWriterStoreOperation = dataWriter.StoreAsync();

							// Awaiting each store before the next read allows only one chunk at a
							// time in flight.
							await _dataWriterStoreOperation;

							updatedCompletedBytes += readBytesLength;
							previousCompletedBytesForFolder += readBytesLength;

							if ((long) totalWriteLength == fileStream.Length)
							{
								sentCount++;
								LogManager.Instance.Write("- Sent file Count: " + sentCount.ToString());
								file.FileStatus = FileShareStatus.Sending;
								completedStatus = file.FileStatus;
								isClosedByMe = true;

								break;
							}
							else
							{
								completedStatus = Data.FileShareStatus.Sending;
								failedStatus = FileShareStatus.Sending;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize,
									updatedCompletedBytes,
									tempPreviousCompletedBytes, currentGroupId,
									currentShareId, Data.FileShareStatus.Sending, false, false, currentContentType,
									currentFolderShareId, folderSize,
									previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
									failedStatus);
								tempPreviousCompletedBytes = updatedCompletedBytes;
								tempPreviousCompletedBytesForFolder = previousCompletedBytesForFolder;
							}
						}

						// Set when the file was fully sent, the stream ran out, or the socket was
						// lost; the completion report and the handshake follow.
						if (isClosedByMe)
						{
							OnProgressChanged(currentFileName, currentFilePath, currentFileSize, updatedCompletedBytes,
								tempPreviousCompletedBytes, currentGroupId,
								currentShareId, completedStatus, false, true, currentContentType, currentFolderShareId,
								folderSize,
								previousCompletedBytesForFolder, tempPreviousCompletedBytesForFolder,
								failedStatus);
							// Breaks out of the whole list, not just this file, because no peer
							// remains to confirm.
							if (_socketListener == null || _socket == null || _isClosingConnection)
							{
								LogManager.Instance.Write("don't try Completed WaitOne - socket is already null");
								break;
							}
							else
							{
								LogManager.Instance.Write("Completed WaitOne In");
								if (_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)) == false)
								{
									isCanceled = true;
									failedReason = FileShareFailedReason.SendFileTransferCompletedFailed;
								}	
								LogManager.Instance.Write("Completed WaitOne Out");
							}
						}
					}

					// Files staged under the local tempfiles folder are deleted after they are
					// sent; other files are kept.
					if (Path.GetDirectoryName(file.FileInfoData.FilePath) ==
					    Path.Combine(FlowFolders.LocalFolder, "tempfiles"))
					{
						FileManager.RemoveFile(file.FileInfoData.FilePath);
					}
				}

				// Detaching before disposal keeps the socket's output stream open for later
				// transfers.
				dataWriter.DetachStream();
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.Message);

				var itemsToDelete = currentShareContents?.FirstOrDefault(x => x.ShareId == currentShareId);
				if (itemsToDelete != null)
				{
					itemsToDelete.FileStatus = FileShareStatus.SendingFailed;
				}

				// If the item had already reached its completion step, its status is kept and
				// nothing more is reported; otherwise it is reported as failed and the completed
				// handshake is drained.
				if (isClosedByMe == false)
				{
					completedStatus = FileShareStatus.SendingFailed;
					OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId,
						currentShareId, FileShareStatus.SendingFailed, false, true, currentContentType,
						currentFolderShareId, folderSize, 0, -1,
						failedStatus);

					if (_socketListener == null || _socket == null || _isClosingConnection)
					{
						LogManager.Instance.Write("Exception - don't try Completed WaitOne - socket is already null");
					}
					else
					{
						LogManager.Instance.Write("Exception - Completed WaitOne In");
						if (_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)) == false)
						{
							LogManager.Instance.Write("Exception - Failed WaitOne");
							failedReason = FileShareFailedReason.SendFileTransferCompletedFailed;
						}
						LogManager.Instance.Write("Exception - Completed WaitOne Out");
					}
				}
			}
			finally
			{
				dataWriter?.Dispose();
			}

			try
			{
				// Cancels any store still pending after the loop ends.
				if (_dataWriterStoreOperation != null)
				{
					_dataWriterStoreOperation.Cancel();
					_dataWriterStoreOperation = null;
				}
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("_dataWriterStoreOperation Exception : " + e.Message);
				_dataWriterStoreOperation = null;
			}

			LogManager.Instance.Write($"remote remain count : {_remainCount}");
			// Same final report as ReceiveFile; completedStatus is SendingFailed only if set by a
			// failure path.
			OnCompleted(currentGroupId, currentShareContents, currentShareId, completedStatus, _remainCount, failedReason);
		}

		/// <summary>
		/// Clears both events so that signals left from an earlier item cannot satisfy the next
		/// wait.
		/// </summary>
		private void ResetEventHandle()
		{
			_startEventHandle.Reset();
			_completedEventHandle.Reset();
		}

		/// <summary>
		/// Returns the total size of the list items with this folder id, or 0 when none match.
		/// </summary>
		private long GetFolderSize(List<ShareContentsDataContract> shareContents, string folderShareId)
		{
			var fileShareContents = shareContents.Where(x => x.FolderShareId == folderShareId);

			if (fileShareContents.Any() == false)
			{
				return 0L;
			}

			return fileShareContents.Sum(file => file.FileInfoData.FileSize);
		}

		/// <summary>
		/// Tears down both listeners and sockets, and closes the USB forwardings when on that link.
		/// Any exception is logged instead of thrown, and the closing flag is cleared in every
		/// case.
		/// </summary>
		private async Task CloseConnection()
		{
			LogManager.Instance.Write();
			try
			{
				// Raised first so that a SendFile loop checking it stops waiting on handshakes
				// during the teardown.
				_isClosingConnection = true;
				
				StopSocketConnectionTimer();

				if (_connectionCheckSocketListener != null)
				{
					_connectionCheckSocketListener.ConnectionReceived -= OnConnectionCheckSocketConnectionReceived;
					_connectionCheckSocketListener.Dispose();
					_connectionCheckSocketListener = null;
				}

				if (_connectionCheckSocket != null)
				{
					_connectionCheckSocket.Dispose();
					_connectionCheckSocket = null;
				}

				if (_socket != null)
				{
					_socket.Dispose();
					_socket = null;
				}

				if (_socketListener != null)
				{
					_socketListener.ConnectionReceived -= OnSocketConnectionReceived;
					_socketListener.Dispose();
					_socketListener = null;
				}

				// CloseUsbPort skips a port that is 0, so a listener that never bound causes no
				// USB call.
				if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
				{
					CloseUsbPort(_fileShareConnectionCheckSocketPort);
					CloseUsbPort(_fileShareSocketPort);				
				}

				_socketStatus = SocketStatus.Disconnected;
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.ToString());
			}
			finally
			{
				LogManager.Instance.Write("CloseConnection END");
				// Cleared in finally so that a failed close does not block later transfers.
				_isClosingConnection = false;
			}
			
		}

		/// <summary>
		/// Starts a fresh session: queues a close of any existing connection, then queues opening
		/// the data listener with the given host name.
		/// </summary>
		public async Task QueueOpenSocketListener(string hostName)
		{
			LogManager.Instance.Write(IN);
			// Closing first disposes the old sockets and listeners before the fields are reused.
			await QueueCloseConnection();
			await _socketQueue.Enqueue(() => OpenSocketListener(hostName));
			LogManager.Instance.Write(OUT);
		}

		/// <summary>
		/// Queues opening the connection-check listener; called once the data socket has been
		/// accepted.
		/// </summary>
		public async Task QueueOpenConnectionCheckSocketListener()
		{
			LogManager.Instance.Write(IN);
			await _socketQueue.Enqueue(() => OpenConnectionCheckSocketListener());
			LogManager.Instance.Write(OUT);
		}

		/// <summary>
		/// Queues the teardown so that it goes through the same queue as the open operations.
		/// </summary>
		public async Task QueueCloseConnection()
		{
			LogManager.Instance.Write(IN);
			await _socketQueue.Enqueue(() => CloseConnection());
			LogManager.Instance.Write(OUT);
		}
	}
}
