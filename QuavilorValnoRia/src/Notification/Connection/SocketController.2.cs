/*
 * Runs one shared TCP file-transfer session with a peer. OpenSocketListener binds a data listener
 * and announces its port with SocketServerOpenedCommand. Once the peer connects, a second
 * connection-check listener is opened, and its socket is read only to notice when the session
 * ends. SendFile and ReceiveFile move each listed item in chunks of up to 512000 bytes through a
 * SessionKeyManager and report through ProgressChanged and a final Completed event. Each file is
 * paced by two AutoResetEvents that SetStartEventHandle, SetCompletedEventHandle and
 * ResetEventHandle signal, along with shared offset, remain-count and command flags.
 * CloseConnection tears down every socket, listener, the connect timer and any USB ports.
 */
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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Connection
{
	/// <summary>
	/// Reached through Instance. All transfer state lives in instance fields, so one session at a
	/// time is modelled.
	/// </summary>
	public class SocketController
	{
		/// <summary>
		/// Created lazily by the Instance getter.
		/// </summary>
		private static SocketController _instance;
		/// <summary>
		/// Moves through ConnectionCheckSocketConnecting, Connecting, Connected,
		/// ConnectionCheckSocketConnected, Closing and Closed. IsConnected only accepts
		/// ConnectionCheckSocketConnected.
		/// </summary>
		private SocketStatus _socketStatus;
		/// <summary>
		/// Data socket accepted by _socketListener. SendFile writes to it and ReceiveFile reads
		/// from it, and both stop when it becomes null.
		/// </summary>
		private StreamSocket _socket;
		private StreamSocketListener _socketListener;
		/// <summary>
		/// Accepted by _connectionCheckSocketListener. CheckSocketConnection reads from it and
		/// closes the whole session when that read ends.
		/// </summary>
		private StreamSocket _connectionCheckSocket;
		private StreamSocketListener _connectionCheckSocketListener;
		/// <summary>
		/// One-shot timer started by both listener openers. If it fires before a connection is
		/// accepted, ConnectionFailed is raised.
		/// </summary>
		private ThreadPoolTimer _socketConnectionTimer;
		/// <summary>
		/// Milliseconds before the connect timer fires, here 30 seconds.
		/// </summary>
		private int _socketConnectionDelay = 30000;
		/// <summary>
		/// Port the system chose for the data listener. Zero means none is bound, and
		/// CloseConnection only closes non-zero ports.
		/// </summary>
		private int _fileShareSocketPort;
		/// <summary>
		/// Port the system chose for the connection-check listener, with the same zero rule as the
		/// data port.
		/// </summary>
		private int _fileShareConnectionCheckSocketPort;
		/// <summary>
		/// Holds the latest pending write so SendFile can cancel it after its loop ends.
		/// </summary>
		private DataWriterStoreOperation _dataWriterStoreOperation;
		/// <summary>
		/// Holds the latest pending load so ReceiveFile can cancel it after its loop ends.
		/// </summary>
		private DataReaderLoadOperation _dataReaderLoadOperation;
		/// <summary>
		/// Released by SetStartEventHandle or ResetEventHandle. As an AutoResetEvent it frees one
		/// wait and then resets itself.
		/// </summary>
		private AutoResetEvent _startEventHandle = new AutoResetEvent(false);
		/// <summary>
		/// Released by SetCompletedEventHandle or ResetEventHandle, which the transfer loops wait
		/// on after each file's data.
		/// </summary>
		private AutoResetEvent _completedEventHandle = new AutoResetEvent(false);
		/// <summary>
		/// Remaining count reported by the peer through the Set methods and passed out in
		/// Completed.
		/// </summary>
		private int _remainCount;
		/// <summary>
		/// Set by SetStartEventHandle. ReceiveFile consumes it to decide whether to raise a start
		/// event without waiting.
		/// </summary>
		private bool _startCommandReceived;
		/// <summary>
		/// Set by SetCompletedEventHandle when isSend is true. ReceiveFile consumes it, and a true
		/// value at its start keeps _remainCount.
		/// </summary>
		private bool _completedCommandReceived;
		/// <summary>
		/// SendFile stops its item loop and skips completed waits while this is true.
		/// </summary>
		private bool _isClosingConnection;
		/// <summary>
		/// Resume point for SendFile. SendFile clears it before each start wait, and
		/// SetStartEventHandle sets it only when given a non-zero offset.
		/// </summary>
		private long _offset;

		/// <summary>
		/// Creates the controller on first access and returns the same object on later calls.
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
			get { return _socketStatus; }
			set { _socketStatus = value; }
		}

		/// <summary>
		/// Set by OpenSocketListener and sent with both server-opened announcements.
		/// </summary>
		public string LocalHostName { get; private set; }

		#region Event Handler

		/// <summary>
		/// Raised with null args once the connection-check socket is accepted, not when the data
		/// socket is.
		/// </summary>
		public event EventHandler Connected;
		/// <summary>
		/// Raised with null args when the connect timer fires or a USB port cannot be opened.
		/// </summary>
		public event EventHandler ConnectionFailed;
		public event EventHandler<SocketCompletedEventArgs> Completed;
		public event EventHandler<SocketProgressChangedEventArgs> ProgressChanged;

		#endregion Event Handler

		/// <summary>
		/// Only called in USB connection mode. Asks the connectivity wrapper to listen on the given
		/// TCP port and returns its success flag.
		/// </summary>
		private bool OpenUsbPort(int port)
		{
			LogManager.Instance.Write(String.Format("{0}", port));

			ConnectivityInfo conn_info = new ConnectivityInfo(CONN_TYPE.CONN_LISTEN, CONN_PROTO.CONN_PROTO_TCP, port);

			bool result = ConnectivityWrapper.Instance.OpenConnection(ref conn_info);
			return result;
		}

		/// <summary>
		/// Port zero means nothing was bound, so there is nothing to close.
		/// </summary>
		private void CloseUsbPort(int port)
		{
			if( port == 0  )
			{
				return;
			}

			LogManager.Instance.Write(String.Format("{0}", port));
			ConnectivityWrapper.Instance.CloseConnection(port);
		}

		/// <summary>
		/// Second stage of the handshake, started when the data socket is accepted. The timer
		/// starts before binding, so the 30 seconds cover binding, announcing and the peer's
		/// connect.
		/// </summary>
		public async Task OpenConnectionCheckSocketListener()
		{
			LogManager.Instance.Write(String.Empty);

			_socketStatus = SocketStatus.ConnectionCheckSocketConnecting;

			_connectionCheckSocketListener = new StreamSocketListener();
			_connectionCheckSocketListener.ConnectionReceived += OnConnectionCheckSocketConnectionReceived;

			_socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick, TimeSpan.FromMilliseconds(_socketConnectionDelay));

			// An empty service name lets the system pick a free port, which is read back from
			// Information.LocalPort.
			await _connectionCheckSocketListener.BindServiceNameAsync(String.Empty);

			if (_connectionCheckSocketListener.Information != null)
			{
				_fileShareConnectionCheckSocketPort = int.Parse(_connectionCheckSocketListener.Information.LocalPort);
				LogManager.Instance.Write(String.Format("_fileShareConnectionCheckSocketPort = {0}", _fileShareConnectionCheckSocketPort));
			}

			// In USB mode the chosen port must also be opened through the connectivity wrapper. On
			// failure the method returns before announcing, so the peer is not told the port.
			if ((ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb) && !OpenUsbPort(_fileShareConnectionCheckSocketPort))
			{
				LogManager.Instance.Write("USB open port failed");
				OnConnectionFailed();
				return;
			}

			// Tells the peer where to connect for the connection check, using the host name stored
			// by OpenSocketListener.
			await SocketServerOpenedCommand.Send(SocketServerType.FileShareConnectionCheck, LocalHostName, _fileShareConnectionCheckSocketPort);
		}

		/// <summary>
		/// Stops the connect timer and replaces any earlier check socket. CheckSocketConnection is
		/// started and left running, so its read keeps watching the socket while Connected is
		/// raised.
		/// </summary>
		private void OnConnectionCheckSocketConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
		{
			LogManager.Instance.Write(String.Empty);

			StopSocketConnectionTimer();
			if (_connectionCheckSocket != null)
			{
				_connectionCheckSocket.Dispose();
				_connectionCheckSocket = null;
			}
			// Status is set before Connected fires, so IsConnected is true for handlers as long as
			// the data socket exists.
			_socketStatus = SocketStatus.ConnectionCheckSocketConnected;
			_connectionCheckSocket = args.Socket;

			CheckSocketConnection();
			OnConnected();
		}

		/// <summary>
		/// Entry point for a session. It closes any earlier session first so old sockets, ports and
		/// the timer are cleared before the new listener's fields are set.
		/// </summary>
		public async Task OpenSocketListener(string hostName)
		{
			LogManager.Instance.Write(String.Empty);

			await CloseConnection();

			_socketStatus = SocketStatus.Connecting;

			_socketListener = new StreamSocketListener();
			_socketListener.ConnectionReceived += OnSocketConnectionReceived;

			_socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick, TimeSpan.FromMilliseconds(_socketConnectionDelay));

			// Stored before binding because both announcements send it.
			LocalHostName = hostName;

			await _socketListener.BindServiceNameAsync(String.Empty);

			if (_socketListener.Information != null)
			{
				_fileShareSocketPort = int.Parse(_socketListener.Information.LocalPort);
				LogManager.Instance.Write(String.Format("_fileShareSocketPort = {0}", _fileShareSocketPort));
			}

			if ((ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb) && !OpenUsbPort(_fileShareSocketPort))
			{
				LogManager.Instance.Write("USB open port failed");
				OnConnectionFailed();
				return;
			}

			// Tells the peer which port to connect to for file data.
			await SocketServerOpenedCommand.Send(SocketServerType.FileShare, LocalHostName, _fileShareSocketPort);
		}

		/// <summary>
		/// Fires once if neither accept handler stopped the timer within _socketConnectionDelay.
		/// </summary>
		private async void _socketConnectionTimer_Tick(ThreadPoolTimer timer)
		{
			LogManager.Instance.Write(String.Empty);
			
			StopSocketConnectionTimer();
			OnConnectionFailed();
		}

		/// <summary>
		/// Cancels the timer and clears the field, so later calls and a second stop do nothing.
		/// </summary>
		private void StopSocketConnectionTimer()
		{
			LogManager.Instance.Write(String.Empty);
			if (_socketConnectionTimer != null)
			{
				_socketConnectionTimer.Cancel();
				_socketConnectionTimer = null;
			}
		}

		/// <summary>
		/// Replaces any earlier data socket with the accepted one, then opens the connection-check
		/// listener. Connected is raised only after that second socket arrives.
		/// </summary>
		private void OnSocketConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
		{
			LogManager.Instance.Write(String.Empty);
			
			StopSocketConnectionTimer();
			if (_socket != null)
			{
				_socket.Dispose();
				_socket = null;
			}
			_socketStatus = SocketStatus.Connected;
			_socket = args.Socket;

			OpenConnectionCheckSocketListener();
		}

		private void OnConnected()
		{
			if (Connected != null)
			{
				Connected.Invoke(this, null);
			}
		}

		private void OnConnectionFailed()
		{
			if (ConnectionFailed != null)
			{
				ConnectionFailed.Invoke(this, null);
			}
		}

		private void OnCompleted(string groupId, List<ShareContentsDataContract> shareContents, string lastFileShareId, FileShareStatus lastFileShareStatus, int remoteRemainCount, FileShareFailedReason failedReason)
		{
			if (Completed != null)
			{
				Completed.Invoke(this, new SocketCompletedEventArgs(groupId, shareContents, lastFileShareId, lastFileShareStatus, remoteRemainCount, failedReason));
			}
		}

		/// <summary>
		/// Filters progress events. For Sending or Receiving, a plain file raises only when
		/// NeedUpdate sees a higher whole percent or a start or completed command must be sent. A
		/// folder item uses the folder totals instead and also raises when the file itself is
		/// complete. Any other status is raised unconditionally.
		/// </summary>
		private void OnProgressChanged(string fileName, string filePath, long totalBytes, long completedBytes, long previousCompletedBytes, string groupId, string shareId, FileShareStatus status, bool needToSendStartCommand, bool needToSendCompletedCommand
									, string contentType = "FILE", string folderShareId = "", long folderTotalBytes = 0, long folderCompletedBytes = 0, long folderPreviousCompletedBytes = 0
									, FileShareStatus folderStatus = FileShareStatus.None, long offset = 0)
		{
			if (status == FileShareStatus.Sending || status == FileShareStatus.Receiving)
			{
				bool toSendCommand = needToSendStartCommand || needToSendCompletedCommand;
				// Without a folder share id, the event is built without folder fields.
				if (String.IsNullOrEmpty(folderShareId))
				{
					if (NeedUpdate(totalBytes, completedBytes, previousCompletedBytes) || toSendCommand)
					{
						if (ProgressChanged != null)
						{
							ProgressChanged.Invoke(this, new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId, shareId, status, needToSendStartCommand, needToSendCompletedCommand
																							, contentType, offset));
						}
					}
				}
				else if (NeedUpdate(folderTotalBytes, folderCompletedBytes, folderPreviousCompletedBytes) || toSendCommand || totalBytes == completedBytes)
				{
					if (ProgressChanged != null)
					{
						ProgressChanged.Invoke(this, new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId, shareId, status, needToSendStartCommand, needToSendCompletedCommand
																						, contentType, offset, folderShareId, folderTotalBytes, folderCompletedBytes, folderStatus));
					}
				}
			}
			else
			{
				// Final and failure statuses skip the throttling so they are not lost.
				if (ProgressChanged != null)
				{
					ProgressChanged.Invoke(this, new SocketProgressChangedEventArgs(fileName, filePath, totalBytes, completedBytes, groupId, shareId, status, needToSendStartCommand, needToSendCompletedCommand
																					, contentType, offset, folderShareId, folderTotalBytes, folderCompletedBytes, folderStatus));
				}
			}
		}

		/// <summary>
		/// Reads four bytes from the check socket. The read ends when bytes arrive, the stream ends
		/// or the socket fails. Either way the whole session, including the data socket, is then
		/// closed. The bytes read are not inspected.
		/// </summary>
		public async Task CheckSocketConnection()
		{
			bool isError = true;
			try
			{
				IBuffer hostNameLengthInformation = new Windows.Storage.Streams.Buffer(sizeof(uint));
				await _connectionCheckSocket.InputStream.ReadAsync(hostNameLengthInformation, sizeof(uint), InputStreamOptions.None);
				isError = false;
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Socket was closed! : " + e.ToString());
			}

			LogManager.Instance.Write(String.Format("isError : {0}", isError));
			CloseConnection();
		}

		/// <summary>
		/// Sends each item's file over the data socket. The list must be non-empty, because the
		/// group id is taken from its first item, and _socket must be set. The list is copied, but
		/// the items are shared, so FileStatus changes are visible to the caller. Each item is
		/// announced with a start command, waits for the peer's start signal, streams its bytes and
		/// then waits for the completed signal.
		/// </summary>
		public async Task SendFile(List<ShareContentsDataContract> shareContents)
		{
			LogManager.Instance.Write(String.Empty);

			string currentGroupId;
			string currentFolderShareId = string.Empty;
			string currentFileName = string.Empty;
			string currentFilePath = string.Empty;
			long currentFileSize = 0;
			string currentShareId;
			FileShareStatus currentFileStatus = FileShareStatus.None;
			FileShareFailedReason currentFileErrorCode = FileShareFailedReason.None;
			string currentContentType = string.Empty;
			long currentFolderTotalSize = 0;
			FileShareStatus currentFolderStatus = FileShareStatus.None;
			Guid currentUniqueId;
			bool isError;

			List<ShareContentsDataContract> temporaryShareContents = new List<ShareContentsDataContract>(shareContents);
			currentGroupId = temporaryShareContents.FirstOrDefault().GroupId;
			int count = temporaryShareContents.Count();
			
			currentShareId = string.Empty;
			currentUniqueId = Guid.Empty;
			_remainCount = 0;
			isError = false;
			// One manager serves every chunk of every file in this call.
			SessionKeyManager sessionKeyManager = SessionKeyManager.Create();
			DataWriter dataWriter = null;
			// On the normal path the writer is detached after the loop, so disposing it leaves the
			// socket's output stream open. On the exception path it is disposed while still
			// attached.
			dataWriter = new DataWriter(_socket.OutputStream);
			try
			{
				int fileSendCount = 0;
				long readBytesForWrite = 0;
				long previousReceivedBytes = -1;
				long receivedBytesForTotalProgress = 0;
				long previousReceivedBytesForTotalProgress = -1;
				bool isCompletedWaitFailed = false;

				foreach (ShareContentsDataContract content in temporaryShareContents)
				{
					// Ends the whole transfer when the data socket or listener is gone, a close is
					// in progress, or a completed wait for an earlier file timed out.
					if ((_socketListener == null) || (_socket == null) || _isClosingConnection || isCompletedWaitFailed)
					{
						break;
					}

					// received READY message with sharedId from Receiver
					_startEventHandle.Reset();
					// Both events are reset for each item, so a signal left from the previous file
					// cannot release this file's waits.
					_completedEventHandle.Reset();
					isError = false;

					if (!String.IsNullOrEmpty(content.FolderShareId))
					{
						// A folder item whose record is marked SendingFailed is skipped without
						// any event.
						NotificationData folderInfoData = await NotificationDataManager.Instance.GetNotification(content.UniqueId);

						if (folderInfoData?.FileTransferStatus == FileShareStatus.SendingFailed)
						{
							continue;
						}

						// The folder total is summed once, at the first item of a folder, and kept
						// until a non-folder item or another folder resets it.
						if (currentFolderTotalSize == 0 || currentFolderShareId != content.FolderShareId)
						{
							currentFolderTotalSize = 0;
							receivedBytesForTotalProgress = 0;
							previousReceivedBytesForTotalProgress = -1;
							// The folder total sums every listed item with the same folder id,
							// including zero-size or later-skipped ones. For example, sizes 100,
							// 200 and 300 give 600.
							var folderList = temporaryShareContents.Where(x => x.FolderShareId == content.FolderShareId);
							if (folderList.Any())
							{
								foreach (var item in folderList)
								{
									currentFolderTotalSize = currentFolderTotalSize + item.FileInfoData.FileSize;
								}
							}
						}
					}
					else
					{
						// A non-folder item clears the folder totals, so a later folder starts its
						// sum again.
						currentFolderTotalSize = 0;
						receivedBytesForTotalProgress = 0;
						previousReceivedBytesForTotalProgress = -1;
					}

					currentFileName = content.FileInfoData.FileName;
					currentFileSize = content.FileInfoData.FileSize;
					// The per-file counters restart. A previous value of -1 marks that nothing has
					// been reported yet.
					readBytesForWrite = 0;
					previousReceivedBytes = -1;
					currentFilePath = content.FileInfoData.FilePath;
					currentShareId = content.ShareId;
					currentFolderShareId = content.FolderShareId;
					currentUniqueId = content.UniqueId;
					currentContentType = content.ContentType;

					// A zero-byte file is marked failed and reported without a start command or
					// any wait.
					if (content.FileInfoData.FileSize == 0)
					{
						content.FileStatus = FileShareStatus.SendingFailed;
						currentFolderStatus = FileShareStatus.SendingFailed;
						OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.SendingFailed, false, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
						continue;
					}

					// A missing record is skipped only when the in-progress list already marks the
					// item failed; otherwise the file is still sent.
					NotificationData notificationData = await NotificationDataManager.Instance.GetNotification(currentUniqueId);
					if (notificationData == null)
					{
						LogManager.Instance.Write(String.Format("Can't find {0} ({1}) in DB", currentFileName, currentUniqueId));

						var canceledContent = ShareManager.Instance.InProgressFileList.FirstOrDefault(x => x.UniqueId == currentUniqueId);
						if (canceledContent?.FileStatus == FileShareStatus.SendingFailed)
						{
							LogManager.Instance.Write(String.Format("This Item({0}) is already canceled or removed(resend)", currentUniqueId));
							continue;
						}
					}
					else
					{
						if (notificationData.FileTransferStatus == FileShareStatus.SendingFailed)
						{
							LogManager.Instance.Write(String.Format("{0} ({1}) is already 'SendingFailed'", currentFileName, currentUniqueId));
							content.FileStatus = FileShareStatus.SendingFailed;
							currentFolderStatus = FileShareStatus.SendingFailed;
							OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.SendingFailed, false, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
							continue;
						}
					}

					// Cleared before the start wait, so only a start signal carrying a non-zero
					// offset sets a resume point for this file.
					_offset = 0;
					content.FileStatus = FileShareStatus.Sending;
					currentFileStatus = content.FileStatus;
					currentFolderStatus = FileShareStatus.Sending;
					// needToSendStartCommand is true here, so the event is raised whatever
					// NeedUpdate says.
					OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Sending, true, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);

					LogManager.Instance.Write("Start WaitOne In");
					// Blocks the calling thread for up to 20 seconds. ResetEventHandle also
					// releases this wait, which then counts as started.
					bool isStarted = _startEventHandle.WaitOne(TimeSpan.FromSeconds(20));
					LogManager.Instance.Write("Start WaitOne Out");
					if (!isStarted)
					{
						// A start timeout abandons the remaining items and sets the failure reason
						// passed to Completed.
						currentFileErrorCode = FileShareFailedReason.SendFileTransferStartFailed;
						break;
					}

					// Send file

					using (FileStream _fileStreamToRead = new FileStream(content.FileInfoData.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// Position in the file, including any resume offset. It is compared with
						// the file length to find the last chunk.
						UInt64 readBytes = 0;
						byte[] buffer = new byte[512000];
						// Resuming adds the offset to both progress counters before any bytes are
						// sent.
						if (_offset != 0)
						{
							readBytesForWrite += _offset;
							receivedBytesForTotalProgress += _offset;
							// The peer already holds the whole file. The completed command is
							// requested and awaited with no data written.
							if (_offset == currentFileSize)
							{
								LogManager.Instance.Write("_offset == currentFileSize");
								LogManager.Instance.Write("- Sent file Count: " + (++fileSendCount).ToString());

								content.FileStatus = FileShareStatus.Sending;
								currentFileStatus = content.FileStatus;

								currentFolderStatus = FileShareStatus.Sending;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Sending, false, true
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);

								// isError marks that this file's completion step has run, on
								// success as well as failure. The catch block uses it to avoid
								// repeating that step.
								isError = true;

								LogManager.Instance.Write("Completed WaitOne In");
								if (!_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)))
								{
									isCompletedWaitFailed = true;
									currentFileErrorCode = FileShareFailedReason.SendFileTransferCompletedFailed;
								}
								LogManager.Instance.Write("Completed WaitOne Out");

								// Moves to the next item directly, which also skips the temp-file
								// removal below.
								continue;
							}
							// Example: with a 1,000,000-byte file and offset 512000, reading
							// resumes at byte 512000. One 488000-byte chunk follows, and because
							// it reaches the file length it is encrypted with EncryptData.
							_fileStreamToRead.Seek(_offset, SeekOrigin.Begin);
							readBytes = (ulong)_offset;
						}

						int readBytesLength = 0;
						while (true)
						{
							// A zero read ends this file's data and goes to the completion step
							// like a finished file.
							readBytesLength = await _fileStreamToRead.ReadAsync(buffer, 0, buffer.Length);
							if (readBytesLength <= 0)
							{
								LogManager.Instance.Write("no read buffer");
								isError = true;
								break;
							}

							// If the session closed mid-file, the item is reported failed with
							// reset counters. The completion step below then sees the null socket
							// and stops the whole loop.
							if ((_socketListener == null) || (_socket == null))
							{
								content.FileStatus = FileShareStatus.SendingFailed;
								currentFileStatus = content.FileStatus;

								currentFolderStatus = FileShareStatus.SendingFailed;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId, currentShareId, FileShareStatus.SendingFailed, false, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
								isError = true;
								break;
							}

							// Copies only the bytes actually read, since the last read can fill
							// less than the buffer.
							byte[] tempBuffer = new byte[readBytesLength];
							Array.Copy(buffer, tempBuffer, readBytesLength);

							readBytes += (UInt64)readBytesLength;
							// Only the chunk that reaches the file length uses EncryptData;
							// earlier chunks use EncryptPartialData.
							if ((long)readBytes == _fileStreamToRead.Length)
							{
								tempBuffer = sessionKeyManager.EncryptData(tempBuffer);
							}
							else
							{
								tempBuffer = sessionKeyManager.EncryptPartialData(tempBuffer);
							}

							dataWriter.WriteBytes(tempBuffer);
							// Kept in a field so the pending store can be cancelled after the
							// loop.
							_dataWriterStoreOperation = dataWriter.StoreAsync();
							await _dataWriterStoreOperation;

							readBytesForWrite += readBytesLength;
							receivedBytesForTotalProgress += readBytesLength;
							// No progress event is raised for the last chunk here. The event after
							// the loop carries the completed command instead.
							if ((long)readBytes == _fileStreamToRead.Length)
							{
								LogManager.Instance.Write("- Sent file Count: " + (++fileSendCount).ToString());

								content.FileStatus = FileShareStatus.Sending;
								currentFileStatus = content.FileStatus;

								isError = true;
							}
							else
							{
								currentFileStatus = FileShareStatus.Sending;

								currentFolderStatus = FileShareStatus.Sending;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Sending, false, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
								// The previous counters are updated after the event, so NeedUpdate
								// compares consecutive chunks.
								previousReceivedBytesForTotalProgress = receivedBytesForTotalProgress;
								previousReceivedBytes = readBytesForWrite;
								continue;
							}
							break;
						}

						// Runs after every path that ended the file's data. It raises the event
						// with needToSendCompletedCommand and then waits for the peer's completed
						// signal unless the session is gone.
						if (isError)
						{
							OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, currentFileStatus, false, true
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
							if ((_socketListener == null) || (_socket == null) || _isClosingConnection)
							{
								LogManager.Instance.Write("don't try Completed WaitOne - socket is already null");
								break;
							}
							else
							{
								LogManager.Instance.Write("Completed WaitOne In");
								// A timeout records the failure reason and stops the loop at the
								// next item, after this item's temp-file check.
								if (!_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)))
								{
									isCompletedWaitFailed = true;
									currentFileErrorCode = FileShareFailedReason.SendFileTransferCompletedFailed;
								}
								LogManager.Instance.Write("Completed WaitOne Out");
							}
						}

						buffer = null;
					}

					// Files staged in the local tempfiles folder are deleted once sent; files
					// elsewhere are left alone.
					if (Path.GetDirectoryName(content.FileInfoData.FilePath) == Path.Combine(FlowFolders.LocalFolder, "tempfiles"))
					{
						FileManager.RemoveFile(content.FileInfoData.FilePath);
					}
				}

				dataWriter.DetachStream();
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.Message);

				// Marks the item that was in progress failed, matched by share id.
				var file = temporaryShareContents?.FirstOrDefault(ftr => ftr.ShareId == currentShareId);
				if (file != null)
				{
					file.FileStatus = FileShareStatus.SendingFailed;
				}

				// Only when the completion step has not run yet is the failure reported with the
				// completed command and the completed signal awaited.
				if (!isError)
				{
					currentFileStatus = FileShareStatus.SendingFailed;
					OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId, currentShareId, FileShareStatus.SendingFailed, false, true
										, currentContentType, currentFolderShareId, currentFolderTotalSize, 0, -1, currentFolderStatus);
					if ((_socketListener == null) || (_socket == null) || _isClosingConnection)
					{
						LogManager.Instance.Write("Exception - don't try Completed WaitOne - socket is already null");
					}
					else
					{
						LogManager.Instance.Write("Exception - Completed WaitOne In");
						if (!_completedEventHandle.WaitOne(TimeSpan.FromSeconds(20)))
						{
							LogManager.Instance.Write("Exception - Failed WaitOne");
							currentFileErrorCode = FileShareFailedReason.SendFileTransferCompletedFailed;
						}
						LogManager.Instance.Write("Exception - Completed WaitOne Out");
					}
				}
			}
			finally
			{
				if (dataWriter != null)
				{
					dataWriter.Dispose();
				}
			}

			dataWriter = null;

			try
			{
				// Cancels the stored write operation. Any exception from Cancel is logged, and the
				// field is cleared either way.
				if (_dataWriterStoreOperation != null)
				{
					_dataWriterStoreOperation.Cancel();
					_dataWriterStoreOperation = null;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("_dataWriterStoreOperation Exception : " + ex.Message);
				_dataWriterStoreOperation = null;
			}

			LogManager.Instance.Write(String.Format("remote remain count : {0}", _remainCount));
			// Reports the last item handled, its status, the peer's remain count and any failure
			// reason.
			OnCompleted(currentGroupId, temporaryShareContents, currentShareId, currentFileStatus, _remainCount, currentFileErrorCode);
		}

		/// <summary>
		/// Receives each item into a file that must already exist at its FilePath. The file's
		/// current length is the resume offset, and new bytes are appended. Each load asks for at
		/// most the bytes still missing, so one file's read never goes past its own size. The list
		/// must be non-empty and _socket must be set.
		/// </summary>
		public async Task ReceiveFile(List<ShareContentsDataContract> shareContents)
		{
			LogManager.Instance.Write(String.Empty);

			string currentFolderShareId = string.Empty;
			string currentFileName = string.Empty;
			string currentFilePath = string.Empty;
			long currentFileSize = 0;
			string currentShareId;
			FileShareStatus currentFileStatus = FileShareStatus.None;
			FileShareFailedReason currentFileErrorCode = FileShareFailedReason.None;
			string currentContentType = string.Empty;
			long currentFolderTotalSize = 0;
			FileShareStatus currentFolderStatus = FileShareStatus.None;

			Guid currentUniqueId;
			bool isSameFileExist = false;
			bool isError;

			List<ShareContentsDataContract> temporaryShareContents = new List<ShareContentsDataContract>(shareContents);
			string currentGroupId = temporaryShareContents.FirstOrDefault().GroupId;
			LogManager.Instance.Write("currentGroupId : " + currentGroupId);

			currentShareId = string.Empty;
			currentUniqueId = Guid.Empty;
			// A completed command that arrived before this call keeps the remain count it stored.
			if (!_completedCommandReceived)
			{
				_remainCount = 0;
			}
			isError = false;
			SessionKeyManager sessionKeyManager = SessionKeyManager.Create();
			DataReader dataReader = null;
			dataReader = new DataReader(_socket.InputStream);
			// Partial lets LoadAsync return as soon as some bytes are available instead of the
			// full requested count.
			dataReader.InputStreamOptions = InputStreamOptions.Partial;
			dataReader.ByteOrder = ByteOrder.LittleEndian;
			try
			{
				long readBytesForWrite = 0;
				long previousReceivedBytes = -1;
				uint bufferSize = 512000;     // 512KB
				long receivedBytesForTotalProgress = 0;
				long previousReceivedBytesForTotalProgress = -1;
				int fileReceivedCount = temporaryShareContents.Count();
				bool isReceiveFailed = false;

				// Drives the time-based throttling of intermediate progress events.
				Stopwatch sw = new Stopwatch();
				long time = 0;
				long elapsed = 0;
				try
				{
					sw.Start();

					foreach (ShareContentsDataContract content in temporaryShareContents)
					{
						time = 0;
						elapsed = 0;
						isSameFileExist = false;

						// Also stops after a stream failure or a completed-wait timeout on the
						// previous item.
						if ((_socketListener == null) || (_socket == null) || isReceiveFailed || isError)
						{
							break;
						}

						_startEventHandle.Reset();
						_completedEventHandle.Reset();
						readBytesForWrite = 0;

						if (!String.IsNullOrEmpty(content.FolderShareId))
						{
							NotificationData folderInfoData = await NotificationDataManager.Instance.GetNotification(content.UniqueId);
							LogManager.Instance.Write(String.Format("Folder Share ID : {0}, Status : {1}", folderInfoData?.ShareID, folderInfoData?.FileTransferStatus));

							if (folderInfoData?.FileTransferStatus == FileShareStatus.ReceivingFailed)
							{
								continue;
							}

							if (currentFolderTotalSize == 0 || currentFolderShareId != content.FolderShareId)
							{
								currentFolderTotalSize = 0;
								receivedBytesForTotalProgress = 0;
								previousReceivedBytesForTotalProgress = -1;
								var folderList = temporaryShareContents.Where(x => x.FolderShareId == content.FolderShareId);
								if (folderList.Any())
								{
									foreach (var item in folderList)
									{
										currentFolderTotalSize = currentFolderTotalSize + item.FileInfoData.FileSize;
									}
								}
							}
						}
						else
						{
							currentFolderTotalSize = 0;
							receivedBytesForTotalProgress = 0;
							previousReceivedBytesForTotalProgress = -1;
						}

						currentFileName = content.FileInfoData.FileName;
						currentFileSize = content.FileInfoData.FileSize;
						previousReceivedBytes = -1;
						currentFilePath = content.FileInfoData.FilePath;
						currentShareId = content.ShareId;
						currentFolderShareId = content.FolderShareId;
						currentUniqueId = content.UniqueId;
						currentContentType = content.ContentType;

						NotificationData notificationData = await NotificationDataManager.Instance.GetNotification(currentUniqueId);
						if (notificationData == null)
						{
							LogManager.Instance.Write(String.Format("Can't find {0} ({1}) in DB", currentFileName, currentUniqueId));

							var canceledContent = ShareManager.Instance.InProgressFileList.FirstOrDefault(x => x.UniqueId == currentUniqueId);
							if (canceledContent?.FileStatus == FileShareStatus.ReceivingFailed)
							{
								LogManager.Instance.Write(String.Format("This Item({0}) is already canceled or removed(resend)", currentUniqueId));
								continue;
							}
						}
						else
						{
							if (notificationData.FileTransferStatus == FileShareStatus.ReceivingFailed)
							{
								LogManager.Instance.Write(String.Format("{0} ({1}) is already 'ReceivingFailed'", currentFileName, currentUniqueId));
								content.FileStatus = FileShareStatus.ReceivingFailed;
								currentFolderStatus = FileShareStatus.ReceivingFailed;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, false
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
								continue;
							}
						}

						LogManager.Instance.Write(String.Format("Receive : {0}", currentFilePath));
						// A missing target file is reported failed with a completed command, and
						// the session is closed, which ends the loop.
						if (!FileManager.IsFileExist(currentFilePath))
						{
							OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, true
										, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, FileShareStatus.ReceivingFailed);
							if (_socket != null)
							{
								await CloseConnection();
							}
							break;
						}

						content.FileStatus = FileShareStatus.Receiving;
						currentFileStatus = content.FileStatus;
						FileInfo fileInfo = new FileInfo(currentFilePath);
						// Bytes already on disk. Example: 512000 of 1,000,000 bytes present gives
						// offset 512000, and the first load asks for the remaining 488000.
						long offset = fileInfo.Length;
						if (offset != 0)
						{
							LogManager.Instance.Write(String.Format("offset : {0}", offset));
						}

						// If the start command already arrived, the start event is raised at once.
						// Otherwise the loop waits up to 20 seconds and raises it only if the flag
						// was set by then. A release from ResetEventHandle clears the flag, so no
						// start event is raised.
						if (_startCommandReceived)
						{
							LogManager.Instance.Write("_startCommandReceived true");
							_startCommandReceived = false;
							OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Receiving, true, false
													, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, FileShareStatus.Receiving, offset);
						}
						else
						{
							LogManager.Instance.Write("Start WaitOne In");
							bool isStarted = _startEventHandle.WaitOne(TimeSpan.FromSeconds(20));
							LogManager.Instance.Write("Start WaitOne Out");
							if (!isStarted)
							{
								// A start timeout abandons the remaining items with this reason.
								currentFileErrorCode = FileShareFailedReason.SendFileTransferStartFailed;
								break;
							}

							if (_startCommandReceived)
							{
								LogManager.Instance.Write("_startCommandReceived true");
								_startCommandReceived = false;
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Receiving, true, false
														, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, FileShareStatus.Receiving, offset);
							}
						}
						readBytesForWrite += offset;
						receivedBytesForTotalProgress += offset;

						// Append mode places the received bytes after the part already on disk.
						using (FileStream _fileStreamToWrite = new FileStream(currentFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
						{
							while (true)
							{
								// A closed session marks the item failed. isSameFileExist is set
								// so the completion step below still runs.
								if ((_socketListener == null) || (_socket == null))
								{
									LogManager.Instance.Write("_socket or _socketListener is null");
									content.FileStatus = FileShareStatus.ReceivingFailed;
									currentFileStatus = content.FileStatus;
									currentFolderStatus = FileShareStatus.ReceivingFailed;
									OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, false
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
									isSameFileExist = true;
									break;
								}

								// The request is capped at bufferSize and at the bytes still
								// missing for this file, so bytes belonging to the next file stay
								// in the stream.
								Int64 remainder = currentFileSize - readBytesForWrite;
								UInt32 readBytesLength;
								if (remainder >= bufferSize)
								{
									_dataReaderLoadOperation = dataReader.LoadAsync(bufferSize);
									readBytesLength = await _dataReaderLoadOperation;
								}
								else if (remainder > 0)
								{
									_dataReaderLoadOperation = dataReader.LoadAsync((UInt32)remainder);
									readBytesLength = await _dataReaderLoadOperation;
								}
								else
								{
									LogManager.Instance.Write(String.Format("received already same file. (File Path : {0})", currentFilePath));
									isSameFileExist = true;
									content.FileStatus = FileShareStatus.Receiving;
									currentFileStatus = content.FileStatus;
									currentFolderStatus = FileShareStatus.Receiving;
									// On the first pass previousReceivedBytes is -1, so -2 is
									// passed. For a 1000-byte file already on disk, NeedUpdate
									// compares 0% with 100% and the event is raised.
									OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes - 1, currentGroupId, currentShareId, FileShareStatus.Receiving, false, false
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
									break;
								}

								// An empty load while bytes are still missing means the stream
								// ended. The item fails, later items are abandoned through
								// isReceiveFailed, and the session is closed.
								if (readBytesLength == 0)
								{
									if (currentFileSize != readBytesForWrite)
									{
										LogManager.Instance.Write(String.Format("readBytesLength is 0. (currentFileSize : {0}, receivedBytes : {1})", currentFileSize, readBytesForWrite));
										isReceiveFailed = true;
										content.FileStatus = FileShareStatus.ReceivingFailed;
										currentFileStatus = content.FileStatus;
										content.FileStatus = FileShareStatus.ReceivingFailed;
										OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, true
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
										if (_socket != null)
										{
											await CloseConnection();
										}
									}
									else
									{
										LogManager.Instance.Write(String.Format("readBytesLength is 0. currentFileSize, receivedBytes (same) : {0})", currentFileSize));
										content.FileStatus = FileShareStatus.Receiving;
										currentFileStatus = content.FileStatus;
										currentFolderStatus = FileShareStatus.Receiving;
										OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes - 1, currentGroupId, currentShareId, FileShareStatus.Receiving, false, false
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
										isSameFileExist = true;
									}
									break;
								}

								byte[] buffer = new byte[readBytesLength];
								dataReader.ReadBytes(buffer);
								readBytesForWrite += readBytesLength;
								receivedBytesForTotalProgress += readBytesLength;
								// Mirrors the sender: only the chunk that completes the file uses
								// DecryptData.
								if (readBytesForWrite == currentFileSize)
								{
									buffer = sessionKeyManager.DecryptData(buffer);
								}
								else
								{
									buffer = sessionKeyManager.DecryptPartialData(buffer);
								}

								await _fileStreamToWrite.WriteAsync(buffer, 0, buffer.Length);

								// The file is complete. isSameFileExist sends it into the
								// completion step.
								if (readBytesForWrite == currentFileSize)
								{
									content.FileStatus = FileShareStatus.Receiving;
									currentFileStatus = content.FileStatus;
									currentFolderStatus = FileShareStatus.Receiving;

									OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Receiving, false, false
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
									isSameFileExist = true;
								}
								else
								{
									currentFileStatus = FileShareStatus.Receiving;
									currentFolderStatus = FileShareStatus.Receiving;

									elapsed = sw.ElapsedMilliseconds;
									// Intermediate events are raised for the first chunk of a file
									// and then only when more than 3 ms have passed since the last
									// raised one. For example, with events raised at 10 ms, a
									// chunk at 12 ms is skipped and one at 14 ms is raised.
									if (time == 0 || elapsed - time > 3)
									{
										time = elapsed;
										OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, FileShareStatus.Receiving, false, false
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, currentFolderStatus);
									}
									
									previousReceivedBytesForTotalProgress = receivedBytesForTotalProgress;
									previousReceivedBytes = (long)readBytesForWrite;
									continue;
								}
								break;
							}
						}

						// Set on every path that ended this file's data, including failures, so
						// the completion step runs for each of them.
						if (isSameFileExist)
						{
							// DROP items get a thumbnail in the local folder, named after their
							// share id.
							if (currentContentType == "DROP")
							{
								ImageUtility.SaveThumbnail(currentFilePath, FlowFolders.LocalFolder, currentShareId + ".png");
							}

							// The item is reported Received unless it failed. The folder status
							// becomes Received only when the folder's bytes reach its total. With
							// items of 100, 200 and 300 bytes, the folder stays Receiving at 300
							// and becomes Received at 600.
							if (_completedCommandReceived)
							{
								LogManager.Instance.Write("_completedCommandReceived true");
								_completedCommandReceived = false;
								FileShareStatus statusForProgress = currentFileStatus == FileShareStatus.ReceivingFailed ? FileShareStatus.ReceivingFailed : FileShareStatus.Received;
								FileShareStatus fileStatusForProgress = currentFileStatus == FileShareStatus.ReceivingFailed ? FileShareStatus.ReceivingFailed : FileShareStatus.Receiving;
								if (statusForProgress == FileShareStatus.Received && currentFolderTotalSize == receivedBytesForTotalProgress)
								{
									fileStatusForProgress = FileShareStatus.Received;
								}

								await Task.Delay(200);
								OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, statusForProgress, false, true
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, fileStatusForProgress);
							}
							else
							{
								LogManager.Instance.Write("Completed WaitOne In");
								// A timeout sets isError, which ends the loop at the next item. A
								// release without the completed flag, for example from
								// ResetEventHandle, raises no final event.
								bool isCompleted = _completedEventHandle.WaitOne(TimeSpan.FromSeconds(20));
								LogManager.Instance.Write("Completed WaitOne Out");
								if (!isCompleted)
								{
									isError = true;
									currentFileErrorCode = FileShareFailedReason.ReceiveFileTransferCompletedFailed;
								}
								else
								{
									if (_completedCommandReceived)
									{
										LogManager.Instance.Write("_completedCommandReceived true after waiting");
										_completedCommandReceived = false;
										FileShareStatus statusForProgress = currentFileStatus == FileShareStatus.ReceivingFailed ? FileShareStatus.ReceivingFailed : FileShareStatus.Received;
										FileShareStatus fileStatusForProgress = currentFileStatus == FileShareStatus.ReceivingFailed ? FileShareStatus.ReceivingFailed : FileShareStatus.Receiving;
										if (statusForProgress == FileShareStatus.Received && currentFolderTotalSize == receivedBytesForTotalProgress)
										{
											fileStatusForProgress = FileShareStatus.Received;
										}

										await Task.Delay(200);
										OnProgressChanged(currentFileName, currentFilePath, currentFileSize, readBytesForWrite, previousReceivedBytes, currentGroupId, currentShareId, statusForProgress, false, true
															, currentContentType, currentFolderShareId, currentFolderTotalSize, receivedBytesForTotalProgress, previousReceivedBytesForTotalProgress, fileStatusForProgress);
									}
								}
							}
						}
					}

					dataReader.DetachStream();
				}
				catch (Exception e)
				{
					// The failed item is found by share id. After the completed signal is consumed
					// or awaited, the failure is reported with a completed command and the session
					// is closed. The exception does not propagate, and Completed still follows.
					var file = temporaryShareContents?.FirstOrDefault(ftr => ftr.ShareId == currentShareId);
					if (file != null)
					{
						file.FileStatus = FileShareStatus.ReceivingFailed;
					}

					if (currentContentType == "DROP")
					{
						ImageUtility.SaveThumbnail(currentFilePath, FlowFolders.LocalFolder, currentShareId + ".png");
					}

					if (_completedCommandReceived)
					{
						LogManager.Instance.Write("Exception - _completedCommandReceived true");
						_completedCommandReceived = false;
					}
					else
					{
						LogManager.Instance.Write("Exception - Completed WaitOne In");
						bool isCompleted = _completedEventHandle.WaitOne(TimeSpan.FromSeconds(20));
						LogManager.Instance.Write("Exception - Completed WaitOne Out");
						if (!isCompleted)
						{
							LogManager.Instance.Write("Exception - Failed WaitOne");
							currentFileErrorCode = FileShareFailedReason.ReceiveFileTransferCompletedFailed;
						}

						if (_completedCommandReceived)
						{
							LogManager.Instance.Write("Exception - _completedCommandReceived true after waiting");
							_completedCommandReceived = false;
						}
					}

					await Task.Delay(200);
					OnProgressChanged(currentFileName, currentFilePath, currentFileSize, 0, -1, currentGroupId, currentShareId, FileShareStatus.ReceivingFailed, false, true
										, currentContentType, currentFolderShareId, currentFolderTotalSize, 0, -1, FileShareStatus.ReceivingFailed);
					if (_socket != null)
					{
						await CloseConnection();
					}

					LogManager.Instance.Write(String.Format("Exception : {0}", e.ToString()));
				}
				finally
				{
					sw.Stop();
				}
			}
			finally
			{
				if (dataReader != null)
				{
					dataReader.Dispose();
				}
			}

			dataReader = null;

			try
			{
				if (_dataReaderLoadOperation != null)
				{
					// Cancels the stored load operation. Any exception from Cancel is logged, and
					// the field is cleared either way.
					_dataReaderLoadOperation.Cancel();
					_dataReaderLoadOperation = null;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("_dataReaderLoadOperation Exception : " + ex.Message);
				_dataReaderLoadOperation = null;
			}

			LogManager.Instance.Write(string.Format("remote remain count : {0}", _remainCount));

			// Reports the last item handled, its status, the peer's remain count and any failure
			// reason.
			OnCompleted(currentGroupId, temporaryShareContents, currentShareId, currentFileStatus, _remainCount, currentFileErrorCode);
		}

		/// <summary>
		/// Pending I/O on the data socket is cancelled before it is disposed, so reads and writes
		/// awaited by the transfer loops end. USB ports are closed whenever they are non-zero,
		/// whatever the connection type. A repeated call finds everything null or zero and only
		/// sets the status to Closed.
		/// </summary>
		public async Task CloseConnection()
		{
			LogManager.Instance.Write(String.Empty);
			StopSocketConnectionTimer();

			if (_socket != null)
			{
				_socketStatus = SocketStatus.Closing;
				await _socket.CancelIOAsync();
				_socket.Dispose();
				_socket = null;
			}

			if (_socketListener != null)
			{
				_socketListener.Dispose();
				_socketListener = null;
			}

			if (_connectionCheckSocket != null)
			{
				_connectionCheckSocket.Dispose();
				_connectionCheckSocket = null;
			}

			if (_connectionCheckSocketListener != null)
			{
				_connectionCheckSocketListener.Dispose();
				_connectionCheckSocketListener = null;
			}

			if (_fileShareSocketPort != 0)
			{
				CloseUsbPort(_fileShareSocketPort);
				_fileShareSocketPort = 0;
			}
			if (_fileShareConnectionCheckSocketPort != 0)
			{
				CloseUsbPort(_fileShareConnectionCheckSocketPort);
				_fileShareConnectionCheckSocketPort = 0;
			}

			_socketStatus = SocketStatus.Closed;
		}

		/// <summary>
		/// True only while the data socket exists and the connection-check socket has been
		/// accepted.
		/// </summary>
		public bool IsConnected()
		{
			LogManager.Instance.Write(String.Empty);

			if (_socket != null &&
				_socketStatus == SocketStatus.ConnectionCheckSocketConnected)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears both command flags and the remain count, then sets both events so any waiting
		/// loop is released. Because the flags are cleared, ReceiveFile raises no start or
		/// completed event for such a release. The return value is the result of the last Set
		/// attempted.
		/// </summary>
		public bool ResetEventHandle()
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
					if (!result)
					{
						LogManager.Instance.Write("_startEventHandle AutoResetEvent Set failed");
					}
				}
				if (_completedEventHandle != null)
				{
					result = _completedEventHandle.Set();
					if (!result)
					{
						LogManager.Instance.Write("_completedEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.Message);
			}
			return result;
		}

		/// <summary>
		/// An offset of zero leaves _offset as it was. The flag and count are stored before Set, so
		/// the released wait sees them.
		/// </summary>
		public bool SetStartEventHandle(long offset, int remainCount)
		{
			bool result = false;
			try
			{
				if (offset != 0)
				{
					_offset = offset;
				}
				_startCommandReceived = true;
				_remainCount = remainCount;
				if (_startEventHandle != null)
				{
					result = _startEventHandle.Set();
					if (!result)
					{
						LogManager.Instance.Write("_startEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.Message);
			}
			return result;
		}

		/// <summary>
		/// isSend only decides whether ReceiveFile sees the completed flag; the remain count is
		/// stored either way before the event is set.
		/// </summary>
		public bool SetCompletedEventHandle(bool isSuccess, string shareId, bool isSend, int remainCount)
		{
			bool result = false;
			try
			{
				if (isSend)
				{
					_completedCommandReceived = true;
				}
				_remainCount = remainCount;
				if (_completedEventHandle != null)
				{
					result = _completedEventHandle.Set();
					if (!result)
					{
						LogManager.Instance.Write("_completedEventHandle AutoResetEvent Set failed");
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Instance.Write("Exception : " + e.Message);
			}
			return result;
		}

		/// <summary>
		/// Compares whole percentages computed with long integer division, so values are truncated
		/// before rounding. Example: total 1000, previous 995 and current 999 both give 99, so no
		/// update. Total 1,000,000, previous 512,000 and current 1,000,000 give 51 and 100, so
		/// update. A zero total or zero completed count returns true.
		/// </summary>
		private bool NeedUpdate(long totalBytes, long completedBytes, long previousCompletedBytes)
		{
			if (totalBytes > 0 && completedBytes > 0)
			{
				int previous = (int)Math.Round(Convert.ToDouble((previousCompletedBytes * 100) / totalBytes));
				int current = (int)Math.Round(Convert.ToDouble((completedBytes * 100) / totalBytes));
				if (previous >= current)
				{
					return false;
				}
			}
			return true;
		}
	}
}
