/*
 * Runs a TCP listener that a peer device connects to for clipboard file transfer, then moves files
 * over the accepted socket with AES-CTR encryption keyed by the authenticated device's session
 * key. Callers open and close through QueueOpenSocketListener and QueueCloseConnection, which both
 * go through the same TaskQueue; opening first closes any earlier connection, then binds an
 * OS-chosen port, opens a USB port for it when needed and announces it with
 * SocketServerOpenedCommand. A 30-second timer raises ConnectionFailed unless a peer connects
 * first; an accepted connection stops the timer, stores the socket and raises Connected. SendFile
 * and ReceiveFile use that stored socket, report through Completed, and stop early once
 * CloseConnection has cleared the listener or socket.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Connection.Usb;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.Storage;
using Quavilor.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.Networking.Sockets;

namespace Quavilor.ValnoRia.Notification.Connection
{
    public class ClipboardSocketController
    {
        #region PUBLIC
        /// <summary>
        /// Creates the shared instance on first access and returns that same object afterwards.
        /// </summary>
        public static ClipboardSocketController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ClipboardSocketController();
                }

                return _instance;
            }
        }

        /// <summary>
        /// The setter only changes the stored value; it does not open or close anything.
        /// </summary>
        public ClipboardSocketStatus ClipboardSocketStatus
        {
            get
            {
                return _clipboardSocketStatus;
            }
            set
            {
                _clipboardSocketStatus = value;
            }
        }

        /// <summary>
        /// Raised with null event args once a peer connection is accepted.
        /// </summary>
        public event EventHandler Connected;
        /// <summary>
        /// Raised with null event args when the connection timer expires or the USB port cannot be
        /// opened.
        /// </summary>
        public event EventHandler ConnectionFailed;
        /// <summary>
        /// Raised at the end of SendFile and ReceiveFile, except when ReceiveFile returns early.
        /// </summary>
        public event EventHandler<SocketCompletedEventArgs> Completed;
        #endregion

        #region PRIVATE
        private static ClipboardSocketController _instance;
        private ClipboardSocketStatus _clipboardSocketStatus;
        private StreamSocket _socket;
        private StreamSocketListener _socketListener;
        private ThreadPoolTimer _socketConnectionTimer;
        /// <summary>
        /// Milliseconds to wait for a peer after the listener starts; 30000 is 30 seconds.
        /// </summary>
        private int _socketConnectionDelay = 30000;
        /// <summary>
        /// Port chosen by the system at bind time; it stays 0 until a port is read back, and
        /// CloseUsbPort ignores 0.
        /// </summary>
        private int _clipboardSocketPort;
        private bool _isClosingConnection;
        /// <summary>
        /// Opening and closing are both passed through this queue rather than run directly.
        /// </summary>
        private TaskQueue _socketQueue = new TaskQueue(1);

        /// <summary>
        /// Used only for the USB connection type, so the bound listener port is also opened as a
        /// TCP listen port on the USB link.
        /// </summary>
        private bool OpenUsbPort(int port)
        {
            LogManager.Instance.Write(string.Format("{0}", port));
            ConnectivityInfo connectivityInfo = new ConnectivityInfo(CONN_TYPE.CONN_LISTEN, CONN_PROTO.CONN_PROTO_TCP, port);

            return ConnectivityWrapper.Instance.OpenConnection(ref connectivityInfo);
        }

        /// <summary>
        /// Both paths are made absolute before comparing, so ".." segments are resolved. For
        /// example, with folder "C:\a\clipboard", the path "C:\a\clipboard\..\x.txt" becomes
        /// "C:\a\x.txt" and fails. The appended separator keeps "C:\a\clipboard2\f" from matching
        /// "C:\a\clipboard". The comparison ignores case.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void CloseUsbPort(int port)
        {
            // A port of 0 means no listener port was recorded, so there is nothing to release.
            if (port == 0)
            {
                return;
            }

            LogManager.Instance.Write(string.Format("{0}", port));
            ConnectivityWrapper.Instance.CloseConnection(port);
        }

        private async Task OpenSocketListener(string hostName)
        {
            LogManager.Instance.Write();

            // Status stays Connecting until OnSocketConnectionReceived sets Connected.
            _clipboardSocketStatus = ClipboardSocketStatus.Connecting;

            _socketListener = new StreamSocketListener();
            _socketListener.ConnectionReceived += OnSocketConnectionReceived;

            // The timer starts before binding, so the 30-second window also covers binding, the
            // USB setup and the announcement to the peer.
            _socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick, TimeSpan.FromMilliseconds(_socketConnectionDelay));

            // An empty service name lets the system choose a free port, which is read back from
            // Information.LocalPort.
            await _socketListener.BindServiceNameAsync(string.Empty);
            if (_socketListener.Information != null)
            {
                _clipboardSocketPort = Int32.Parse(_socketListener.Information.LocalPort);
                LogManager.Instance.Write(string.Format("_clipboardSocketPort = {0}", _clipboardSocketPort));
            }

            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                // On failure the peer is never told the port; the listener and timer are left for
                // CloseConnection to release.
                if (OpenUsbPort(_clipboardSocketPort) == false)
                {
                    LogManager.Instance.Write("USB open port failed");
                    OnConnectionFailed();
                    return;
                }
            }

            // Tells the peer which host name and port to connect to for clipboard data.
            await SocketServerOpenedCommand.Send(SocketServerType.Clipboard, hostName, _clipboardSocketPort);
        }

        /// <summary>
        /// Fires once after the delay. It reports failure but leaves the listener open until the
        /// next close.
        /// </summary>
        private async void _socketConnectionTimer_Tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write();

            StopSocketConnectionTimer();

            OnConnectionFailed();
        }


        /// <summary>
        /// Notifies the peer only when a connection was established, then releases the socket,
        /// listener, USB port and timer. Setting _socket and _socketListener to null lets SendFile
        /// and ReceiveFile stop at their next check. Because every step checks for null or 0,
        /// calling it again when nothing is open only resets the status.
        /// </summary>
        private async Task CloseConnection()
        {
            if (_clipboardSocketStatus == ClipboardSocketStatus.Connected)
            {
                await SocketConnectionClosedCommand.Send(SocketServerType.Clipboard);
                _socket.Dispose();
                _socket = null;
            }

            if (_socketListener != null)
            {
                // The handler is detached before disposal so the listener no longer calls into
                // this object.
                _socketListener.ConnectionReceived -= OnSocketConnectionReceived;
                _socketListener.Dispose();
                _socketListener = null;
            }

            CloseUsbPort(_clipboardSocketPort);

            StopSocketConnectionTimer();

            _clipboardSocketStatus = ClipboardSocketStatus.Disconnected;
        }

        /// <summary>
        /// Cancels and clears the timer; a null timer is ignored, so repeated calls do nothing
        /// more.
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
        /// Only the most recent accepted connection is kept; an earlier socket is disposed before
        /// the new one is stored.
        /// </summary>
        private void OnSocketConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            LogManager.Instance.Write();

            StopSocketConnectionTimer();

            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }
            
            _clipboardSocketStatus = ClipboardSocketStatus.Connected;
            _socket = args.Socket;
            OnConnected();
        }

        private void OnConnected()
        {
            if (Connected != null)
            {
                Connected(this, null);
            }
        }
        
        private void OnConnectionFailed()
        {
            if (ConnectionFailed != null)
            {
                ConnectionFailed(this, null);
            }
        }

        /// <summary>
        /// Maps the two flags to a status: sending gives Sent or SendingFailed, and receiving gives
        /// Received or ReceivingFailed. Only receive results carry the file list, clipboard string
        /// and type, so the defaults matter only for sending.
        /// </summary>
        private void OnCompleted(bool isSending, bool isSuccess, ClipboardType type = ClipboardType.Image, List<FileDataContract> fileList = null, string html = "")
        {
            SocketCompletedEventArgs args = new SocketCompletedEventArgs();
            if (isSending)
            {
                if (isSuccess)
                {
                    args.LastFileShareStatus = FileShareStatus.Sent;
                }
                else
                {
                    args.LastFileShareStatus = FileShareStatus.SendingFailed;
                }
            }
            else
            {
                if (isSuccess)
                {
                    args.LastFileShareStatus = FileShareStatus.Received;
                }
                else
                {
                    args.LastFileShareStatus = FileShareStatus.ReceivingFailed;
                }
                args.FileList = fileList;
                args.ClipboardStrings = html;
                args.ClipboardShareType = type;
            }

            if (Completed != null)
            {
                Completed(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Writes each file's bytes one after another with no length prefix or separator, so the
        /// receiver must split the stream by the FileSize values it already has. A null FileList
        /// returns without raising Completed.
        /// </summary>
        public async Task SendFile(ClipboardData clipboardData)
        {
            bool isSendingSuccess = false;

            List<FileDataContract> fileList = clipboardData.FileList;
            if (fileList == null)
            {
                return;
            }

            LogManager.Instance.Write(string.Format("Count : {0}", fileList.Count));

            byte[] sessionKey = AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey;
            // One cipher instance is used for every file in the list, and ReceiveFile builds its
            // own instance the same way.
            AesCtrNoPaddingCipher cipher = new AesCtrNoPaddingCipher(sessionKey);

            // On the normal path the writer is detached before disposal, so disposing it does not
            // close the socket's output stream.
            using (DataWriter dataWriter = new DataWriter(_socket.OutputStream))
            {
                int fileTransferredCount = 0;

                try
                {
                    foreach (FileDataContract fileDataContract in fileList)
                    {
                        long fileUploadedLength = 0;

                        // Stops sending once CloseConnection has cleared the listener or socket.
                        if (_socketListener == null || _socket == null)
                        {
                            break;
                        }

                        string fileName = fileDataContract.FileName;

                        using (FileStream fs = new FileStream(fileDataContract.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            ulong currentFilePosition = 0;

                            while (true)
                            {
                                // Reads in chunks of 500 * 1024 = 512000 bytes.
                                byte[] fileBuffer = new byte[500 * 1024];
                                int length = await fs.ReadAsync(fileBuffer, 0, fileBuffer.Length);
                                // An empty file ends on its first read without being counted, so a
                                // list containing one makes the result a failure.
                                if (length <= 0)
                                {
                                    break;
                                }

                                if (_socketListener == null || _socket == null)
                                {
                                    break;
                                }

                                // Copying to an exact-size array drops the unused tail of the
                                // buffer on the last, shorter chunk.
                                byte[] readBuffer = new byte[length];
                                Array.Copy(fileBuffer, readBuffer, length);

                                currentFilePosition += (ulong)length;
                                // Only the chunk that reaches the end of the file goes through
                                // EncryptData; earlier chunks use EncryptPartialData. For example,
                                // a 1,200,000-byte file is sent as 512000, 512000 and 176000
                                // bytes, and only the third chunk uses EncryptData.
                                if ((long)currentFilePosition == fs.Length)
                                {
                                    readBuffer = cipher.EncryptData(readBuffer);
                                }
                                else
                                {
                                    readBuffer = cipher.EncryptPartialData(readBuffer);
                                }

                                dataWriter.WriteBytes(readBuffer);
                                // Each chunk is flushed to the socket before the next read.
                                await dataWriter.StoreAsync();
                                fileUploadedLength += length;
                                LogManager.Instance.Write(string.Format("{0} ({1}/{2})", fileName, fileUploadedLength, fs.Length));

                                // A file counts as sent only when every byte has been written.
                                if(fileUploadedLength == fs.Length)
                                {
                                    ++fileTransferredCount;
                                    break;
                                }
                                else
                                {
                                    continue;
                                }
                            }

                        }
                    }

                    // Success requires every file to be fully sent; stopping because the socket
                    // closed leaves the count short.
                    if (fileTransferredCount == fileList.Count())
                    {
                        isSendingSuccess = true;
                    }

                    dataWriter.DetachStream();
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                    LogManager.Instance.Write(e.StackTrace);
                    LogManager.Instance.Write(e.InnerException?.Message);
                }
            }

            // Raised even after an exception, in which case the result is failure.
            OnCompleted(true, isSendingSuccess);
        }

        /// <summary>
        /// Reads the files in list order from the socket, taking exactly FileSize bytes for each,
        /// decrypting them and appending them to existing files under LocalFolder\clipboard. Early
        /// returns for a null list, a rejected name, a missing file or a closed socket end the
        /// method without raising Completed.
        /// </summary>
        public async Task ReceiveFile(ClipboardData clipboardData)
        {
            bool receivingSuccess = false;

            byte[] sessionKey = AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey;
            AesCtrNoPaddingCipher cipher = new AesCtrNoPaddingCipher(sessionKey);

            List<FileDataContract> fileList = clipboardData.FileList;

            using (DataReader dataReader = new DataReader(_socket.InputStream))
            {
                try
                {
                    if (fileList == null)
                    {
                        dataReader.DetachStream();
                        return;
                    }

                    LogManager.Instance.Write(string.Format("Count : {0}", fileList.Count));

                    ulong bytesLength = 0;
                    uint fileBufferSize = 500 * 1024;
                    long receivedBytes = 0;
                    int fileReceivingSuccessCount = 0;
                    // Partial lets LoadAsync finish with fewer bytes than requested, so a chunk
                    // can be smaller than asked for.
                    dataReader.InputStreamOptions = InputStreamOptions.Partial;
                    dataReader.ByteOrder = ByteOrder.LittleEndian;

                    foreach (FileDataContract fileDataContract in fileList)
                    {
                        string fileName = fileDataContract.FileName;
                        long fileLength = fileDataContract.FileSize;
                        string clipboardFolder = FlowFolders.LocalFolder + "\\clipboard";
                        string filePath = Path.Combine(clipboardFolder, fileName);
                        // Stops the whole transfer when a name such as "..\x" would resolve
                        // outside the clipboard folder.
                        if (IsPathInsideFolder(clipboardFolder, filePath) == false)
                        {
                            LogManager.Instance.Write("Invalid file name");
                            dataReader.DetachStream();
                            return;
                        }

                        // The target file must already exist, and received data is appended to it
                        // in Append mode.
                        if (FileManager.IsFileExist(filePath) == false)
                        {
                            dataReader.DetachStream();
                            return;
                        }                            

                        // Reset for each file, because each file is read from the same stream
                        // until its own FileSize is reached.
                        receivedBytes = 0;
                        using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            while (true)
                            {
                                if (_socketListener == null || _socket == null)
                                {
                                    dataReader.DetachStream();
                                    return;
                                }

                                // Requests no more than what is left of the current file, up to
                                // 512000 bytes. For example, a 600000-byte file asks for 512000
                                // bytes and then for 88000, so bytes that belong to the next file
                                // are not consumed.
                                long fileSizeReceived = fileLength - receivedBytes;
                                if (fileSizeReceived >= fileBufferSize)
                                {
                                    bytesLength = await dataReader.LoadAsync(fileBufferSize);
                                }
                                else
                                {
                                    bytesLength = await dataReader.LoadAsync((uint)fileSizeReceived);
                                }

                                // A zero-byte load counts as success only if the whole file has
                                // arrived. For a FileSize of 0 this is reached at once, with 0
                                // equal to 0, so the file is counted.
                                if (bytesLength == 0)
                                {
                                    if (fileLength != receivedBytes)
                                    {
                                        LogManager.Instance.Write(string.Format("readBytesLength is 0. (currentFileSize : {0}, receivedBytes : {1})", fileLength, receivedBytes));
                                        break;
                                    }
                                    else
                                    {
                                        LogManager.Instance.Write(string.Format("readBytesLength is 0. currentFileSize, receivedBytes (same) : {0})", fileLength));
                                        ++fileReceivingSuccessCount;
                                        break;
                                    }
                                }

                                byte[] buffer = new byte[bytesLength];
                                dataReader.ReadBytes(buffer);
                                receivedBytes += (long)bytesLength;

                                // Mirrors the sender: only the chunk that completes the file uses
                                // DecryptData.
                                if (fileLength == receivedBytes)
                                {
                                    buffer = cipher.DecryptData(buffer);
                                }
                                else
                                {
                                    buffer = cipher.DecryptPartialData(buffer);
                                }

                                // A failed decryption leaves this file uncounted and moves on to
                                // the next file in the list.
                                if (buffer == null)
                                {
                                    LogManager.Instance.Write("Decrypt failed");
                                    break;
                                }

                                await fs.WriteAsync(buffer, 0, buffer.Length);
                                LogManager.Instance.Write(string.Format("{0} ({1}/{2})", fileName, receivedBytes, fileLength));

                                if (fileLength == receivedBytes)
                                {
                                    ++fileReceivingSuccessCount;
                                    break;
                                }
                            }
                        }
                    }

                    // Success requires every listed file to be fully received.
                    if (fileReceivingSuccessCount == fileList.Count())
                    {
                        receivingSuccess = true;
                    }

                    dataReader.DetachStream();
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                }    
            }

            // Passes the clipboard type, file list and clipboard string through to Completed
            // handlers.
            OnCompleted(false, receivingSuccess, clipboardData.Type, fileList, clipboardData.ClipboardString);
        }

        /// <summary>
        /// Requires both a stored socket and Connected status; a socket alone is not enough.
        /// </summary>
        public bool IsConnected()
        {
            LogManager.Instance.Write();

            if (_socket != null && _clipboardSocketStatus == ClipboardSocketStatus.Connected)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes any previous connection first and waits for it to finish, then queues the new
        /// listener setup.
        /// </summary>
        public async Task QueueOpenSocketListener(string hostName)
        {
            LogManager.Instance.Write("In");
            await QueueCloseConnection();
            await _socketQueue.Enqueue(() => { return OpenSocketListener(hostName); });
            LogManager.Instance.Write("Out");

        }

        /// <summary>
        /// Teardown goes through the same queue as opening.
        /// </summary>
        public async Task QueueCloseConnection()
        {
            LogManager.Instance.Write("In");
            await _socketQueue.Enqueue(() => { return CloseConnection(); });
            LogManager.Instance.Write("Out");

        }
    }
}
