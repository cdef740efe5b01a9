/*
 * Manages one TCP socket for exchanging clipboard files with a peer. A shared controller binds a
 * StreamSocketListener to a port the system picks and announces that port through a command. If no
 * connection arrives within the delay, ConnectionFailed is raised; when the configured connection
 * type is USB, the port is also opened and later closed through the connectivity wrapper. Once a
 * connection is accepted, SendFile and ReceiveFile stream each file in chunks of up to 512000
 * bytes, encrypting or decrypting each chunk with a session key manager. Results go out through
 * the Connected, ConnectionFailed and Completed events, and OpenSocketListener first calls
 * CloseConnection so every open starts from idle.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Connection.Usb;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Notification.Connection
{
    public class ClipboardSocketController
    {
        #region Singleton
        private static ClipboardSocketController _instance;

        /// <summary>
        /// Lazily creates the shared controller on the first read; the constructor is public, so
        /// separately built instances can also exist.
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
        #endregion

        /// <summary>
        /// OpenSocketListener sets this to Connecting, an accepted connection sets Connected, and
        /// CloseConnection sets Idle after using Connecting to decide whether to report a failed
        /// connection.
        /// </summary>
        private ClipboardSocketStatus _clipboardSocketStatus;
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
        /// The currently accepted connection, used by SendFile and ReceiveFile; each new incoming
        /// connection disposes and replaces it.
        /// </summary>
        private StreamSocket _socket;
        private StreamSocketListener _socketListener;
        /// <summary>
        /// One-shot timer started while listening; if it is not cancelled within
        /// _socketConnectionDelay milliseconds, its tick raises ConnectionFailed.
        /// </summary>
        private ThreadPoolTimer _socketConnectionTimer;
        private int _socketConnectionDelay = 30000;  // 30 seconds

        /// <summary>
        /// Port the system assigned at bind time; 0 means no port, which CloseUsbPort treats as
        /// nothing to close.
        /// </summary>
        private int _clipboardSocketPort;
        private bool _isClosingConnection;

        public event EventHandler Connected;
        public event EventHandler ConnectionFailed;
        public event EventHandler<SocketCompletedEventArgs> Completed;

        #region Internal
        /// <summary>
        /// Builds a listen-mode TCP descriptor for the port and returns the wrapper's result;
        /// OpenSocketListener treats false as a failed connection.
        /// </summary>
        bool OpenUsbPort(int port)
        {
            LogManager.Instance.Write($"{port}");

            ConnectivityInfo c = new ConnectivityInfo(CONN_TYPE.CONN_LISTEN, CONN_PROTO.CONN_PROTO_TCP, port);

            return ConnectivityWrapper.Instance.OpenConnection(ref c);
        }

        void CloseUsbPort(int port)
        {
            if (port == 0)
            {
                return;
            }
            LogManager.Instance.Write($"{port}");

            ConnectivityWrapper.Instance.CloseConnection(port);
        }
        #endregion

        public ClipboardSocketController()
        {
        }

        /// <summary>
        /// Steps run in order: tear down any previous session, mark Connecting, create the listener
        /// and hook its handler, start the timeout, bind, then optionally open the USB port and
        /// announce the port. Because the handler is hooked before binding, no incoming connection
        /// is missed.
        /// </summary>
        public async Task OpenSocketListener(string hostName)
        {
            LogManager.Instance.Write();

            await CloseConnection();

            _clipboardSocketStatus = ClipboardSocketStatus.Connecting;
            
            _socketListener = new StreamSocketListener();
            _socketListener.ConnectionReceived += OnSocketConnectionReceived;

            // The timer starts before binding, so the time spent binding and announcing counts
            // toward the 30 second limit.
            _socketConnectionTimer = ThreadPoolTimer.CreateTimer(_socketConnectionTimer_Tick, TimeSpan.FromMilliseconds(_socketConnectionDelay));
            // An empty service name makes the system choose a free local port, which is read back
            // below.
            await _socketListener.BindServiceNameAsync(string.Empty);
            if (_socketListener.Information != null)
            {
                // If Information is null, the port keeps the 0 that CloseConnection left, and 0 is
                // what gets announced.
                _clipboardSocketPort = int.Parse(_socketListener.Information.LocalPort);
                LogManager.Instance.Write($"_clipboardSocketPort = {_clipboardSocketPort}");
            }

            // USB port open
            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                if (!OpenUsbPort(_clipboardSocketPort))
                {
                    LogManager.Instance.Write("USB open port failed");

                    // The method returns without announcing the port, so the peer never hears of
                    // this listener.
                    OnConnectionFailed();
                    return;
                }
            }

            // Completing this await only means the announcement was sent; an accepted connection
            // is signalled separately by the Connected event.
            await Commands.SocketServerOpenedCommand.Send(SocketServerType.Clipboard, hostName, _clipboardSocketPort);
        }

        #region StreamSocketListener.ConnectionReceived
        /// <summary>
        /// Runs on a thread-pool thread. It does not change the status, so the status stays
        /// Connecting until CloseConnection, which then sends the failed-connection command.
        /// </summary>
        async void _socketConnectionTimer_Tick(ThreadPoolTimer timer)
        {
            LogManager.Instance.Write();

            StopSocketConnectionTimer();
            OnConnectionFailed();
        }

        /// <summary>
        /// Cancelling and clearing the field makes repeated calls harmless, which matters because
        /// the tick, an accepted connection and CloseConnection all call this.
        /// </summary>
        void StopSocketConnectionTimer()
        {
            LogManager.Instance.Write();

            if (_socketConnectionTimer != null)
            {
                _socketConnectionTimer.Cancel();
                _socketConnectionTimer = null;
            }
        }

        /// <summary>
        /// The timer is stopped first so a late tick cannot report failure after success. The
        /// listener stays open, so a later connection replaces this socket.
        /// </summary>
        void OnSocketConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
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

        /// <summary>
        /// Both Connected and ConnectionFailed pass null event args, so handlers must not read
        /// them.
        /// </summary>
        void OnConnected()
        {
            Connected?.Invoke(this, null);
        }

        void OnConnectionFailed()
        {
            ConnectionFailed?.Invoke(this, null);
        }

        /// <summary>
        /// Maps direction and outcome to a FileShareStatus, for example isSending false and
        /// isSuccess true gives Received. Only the receive path copies the file list, HTML text and
        /// clipboard type into the args.
        /// </summary>
        void OnCompleted(bool isSending, bool isSuccess, ClipboardType type = ClipboardType.Image, List<Quavilor.ValnoRia.Notification.DataContracts.FileDataContract> fileList = null, string html = "")
        {
            SocketCompletedEventArgs eventArgs = new SocketCompletedEventArgs();
            if (isSending)
            {
                if (isSuccess)
                {
                    eventArgs.LastFileShareStatus = FileShareStatus.Sent;
                }
                else
                {
                    eventArgs.LastFileShareStatus = FileShareStatus.SendingFailed;
                }
            }
            else
            {
                if (isSuccess)
                {
                    eventArgs.LastFileShareStatus = FileShareStatus.Received;
                }
                else
                {
                    eventArgs.LastFileShareStatus = FileShareStatus.ReceivingFailed;
                }

                eventArgs.FileList = fileList;
                eventArgs.ClipboardStrings = html;
                eventArgs.ClipboardShareType = type;
            }

            Completed?.Invoke(this, eventArgs);
        }
        #endregion

        /// <summary>
        /// A null list skips all socket work and reports SendingFailed. Otherwise _socket must
        /// already be set, since the writer wraps its output stream. Each file is sent in full
        /// before the next is read.
        /// </summary>
        public async Task SendFile(List<Quavilor.ValnoRia.Notification.DataContracts.FileDataContract> fileList)
        {
            bool bResult = false;

            if (fileList != null)
            {
                LogManager.Instance.Write($"Count : {fileList.Count}");

                var manager = Quavilor.ValnoRia.Authentication.Identity.SessionKeyManager.Create();

                using (DataWriter writer = new DataWriter(_socket.OutputStream))
                {
                    try
                    {
                        int successCount = 0; long beforeBytesSent = 0;
                        foreach (var file in fileList)
                        {
                            // Reset for each file, so the per-file completion check below compares
                            // only this file's bytes against its length.
                            beforeBytesSent = 0;

                            // If CloseConnection has cleared the listener or socket, the file is
                            // skipped and not counted, so the whole send reports failure.
                            if (_socketListener != null && _socket != null)
                            {
                                #region Send File Data
                                string sendingFileName = file.FileName;
                                long totalLenth = file.FileSize;

                                // ReadWrite sharing lets the file be read while another handle has
                                // it open for writing.
                                using (FileStream stream = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
                        {
                                    ulong insertByte = 0;
                                    while (true)
                                    {
                                        byte[] clientBuffer = new byte[512000];
                                // An empty file returns 0 on the first read and exits the loop
                                // without being counted, so any list containing one reports
                                // failure.
                                var fileBytesCount = await stream.ReadAsync(clientBuffer, 0, clientBuffer.Length);
                                        if (fileBytesCount > 0 && _socketListener != null && _socket != null)
                                        {
                                            byte[] partOfBuffer = new byte[fileBytesCount];
                                            Array.Copy(clientBuffer, partOfBuffer, fileBytesCount);

                                            #region Encrypt
                                            // Example: a 1,200,000 byte file reads as 512000,
                                            // 512000 and 176000 bytes; the running total reaches
                                            // 1,200,000 only on the third chunk, which alone goes
                                            // through EncryptData, while the first two use
                                            // EncryptPartialData.
                                            insertByte += (ulong)fileBytesCount;

                                            if ((long)insertByte == stream.Length)
                                            {
                                                partOfBuffer = manager.EncryptData(partOfBuffer);
                                            }
                                            else
                                            {
                                                partOfBuffer = manager.EncryptPartialData(partOfBuffer);
                                            }
                                            #endregion

                                            writer.WriteBytes(partOfBuffer);
                                    // StoreAsync pushes each chunk to the socket before the next
                                    // read, so at most one chunk is buffered in the writer.
                                    await writer.StoreAsync();

                                            beforeBytesSent += fileBytesCount;
                                            LogManager.Instance.Write($"{sendingFileName} ({beforeBytesSent}/{stream.Length})");

                                            // 파일 하나를 다 전송했을 경우
                                            if (beforeBytesSent == stream.Length)
                                            {
                                                successCount++;
                                                // while문을 나간다.
                                                break;
                                            }

                                    clientBuffer = null;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                #endregion
                            }
                        }

                        // Success requires every file in the list to have been sent completely; a
                        // single short or skipped file makes the result false.
                        if (successCount == fileList.Count())
                        {
                            bResult = true;
                        }

                        // Detaching keeps the socket's output stream open when the writer is
                        // disposed at the end of the using block; on the exception path this is
                        // skipped.
                        writer.DetachStream();
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Write("Exception : " + e.Message);
                        LogManager.Instance.Write(e.StackTrace);
                        LogManager.Instance.Write(e.InnerException?.Message);
                    }
                }
            }

            // Completed is raised on every path that reaches here, including a null list and a
            // caught exception.
            OnCompleted(true, bResult);
        }

        /// <summary>
        /// Each target file must already exist in the clipboard folder; received bytes are appended
        /// to it. The declared FileSize sets how many bytes are read from the socket for that file,
        /// and reaching it marks the final chunk.
        /// </summary>
        public async Task ReceiveFile(ClipboardType type, List<Quavilor.ValnoRia.Notification.DataContracts.FileDataContract> fileList, string html = "")
        {
            bool bResult = false;
            var manager = Quavilor.ValnoRia.Authentication.Identity.SessionKeyManager.Create();

            using (DataReader reader = new DataReader(_socket.InputStream))
            {
                try
                {
                    if (fileList != null)
                    {
                        #region Receive File Data
                        LogManager.Instance.Write($"Count : {fileList.Count}");

                        ulong ReadBytesLength = 0;
                        long receivedBytes = 0;
                        uint readLength = 512000;
                        int successCount = 0;

                        // With Partial, LoadAsync completes as soon as any data arrives, up to the
                        // requested count, so received chunk boundaries need not match the
                        // sender's.
                        reader.InputStreamOptions = InputStreamOptions.Partial;
                        reader.ByteOrder = ByteOrder.LittleEndian;

                        foreach (var file in fileList)
                        {
                            string name = file.FileName;
                            var currentFileSize = file.FileSize;
                            var clipboardFolder = Quavilor.ValnoRia.Notification.Configuration.FlowFolders.LocalFolder + @"\clipboard";
                            var saveFullPath = System.IO.Path.Combine(clipboardFolder, name);
                            // Names that resolve outside the clipboard folder, or targets that do
                            // not yet exist, are skipped and not counted, which makes the overall
                            // result false.
                            if (IsPathInsideFolder(clipboardFolder, saveFullPath) && FileManager.IsFileExist(saveFullPath))
                            {
                                receivedBytes = 0;

                                using (FileStream stream = new FileStream(saveFullPath, FileMode.Append, FileAccess.Write, System.IO.FileShare.ReadWrite))
                                {
                                    // Each pass loads at most the bytes still owed for this file,
                                    // so data for the next file is never consumed here.
                                    while (true)
                                    {
                                        if (_socketListener != null && _socket != null)
                                        {
                                            long remainBytes = currentFileSize - receivedBytes;

                                            LogManager.Instance.Write("LoadAsync In");

                                            // Example: with a FileSize of 600000, the first load
                                            // requests 512000 bytes; 88000 then remain, which is
                                            // below readLength, so the second load requests
                                            // exactly 88000.
                                            if (remainBytes < readLength)
                                            {
                                        ReadBytesLength = await reader.LoadAsync((uint)remainBytes);
                                            }
                                            else
                                            {
                                        ReadBytesLength = await reader.LoadAsync(readLength);
                                            }

                                            LogManager.Instance.Write($"LoadAsync Out - readBytesLength : {ReadBytesLength}");

                                            // Zero bytes means the stream has ended. A zero-length
                                            // file reaches this with both counts at 0, so it
                                            // counts as received.
                                            if (ReadBytesLength == 0)
                                            {
                                                if (currentFileSize != receivedBytes)
                                                {
                                                    LogManager.Instance.Write($"readBytesLength is 0. (currentFileSize : {currentFileSize}, receivedBytes : {receivedBytes})");
                                                    break;
                                                }
                                                else
                                                {
                                                    LogManager.Instance.Write($"readBytesLength is 0. currentFileSize, receivedBytes (same) : {currentFileSize})");
                                                    successCount++;
                                                break;
                                            }
                                            }

                                            byte[] buffer = new byte[ReadBytesLength];
                                            reader.ReadBytes(buffer);

                                            receivedBytes += (long)ReadBytesLength;

                                            #region Decrypt
                                            // Only the chunk that brings the total to FileSize
                                            // goes through DecryptData; every earlier chunk goes
                                            // through DecryptPartialData.
                                            if (currentFileSize == receivedBytes)
                                            {
                                            buffer = manager.DecryptData(buffer);
                                            }
                                            else
                                            {
                                            buffer = manager.DecryptPartialData(buffer);
                                            }
                                            #endregion

                                            await stream.WriteAsync(buffer, 0, buffer.Length);

                                            if (currentFileSize == receivedBytes)
                                            {
                                                successCount++;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // A cleared listener or socket leaves the method
                                            // immediately, without detaching the reader and
                                            // without raising Completed.
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        // As in sending, every file must arrive in full for the receive to count
                        // as successful.
                        if (successCount == fileList.Count())
                        {
                            bResult = true;
                        }
                        #endregion
                    }

                    reader.DetachStream();
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                }
            }

            // The caller's type, file list and HTML are passed on whether or not the receive
            // succeeded.
            OnCompleted(false, bResult, type, fileList, html: html);
        }

        /// <summary>
        /// Both paths are made absolute. The root gets exactly one trailing separator, so a sibling
        /// such as "clipboard2" does not match "clipboard". Example: "...\clipboard\..\a.txt"
        /// becomes "...\a.txt", which does not start with "...\clipboard\", so the result is false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The status check comes after the sockets are disposed but before the reset to Idle. A
        /// session that never got a connection therefore sends the failed-connection command,
        /// including when OpenSocketListener calls this to replace such a session.
        /// </summary>
        public async Task CloseConnection()
        {
            LogManager.Instance.Write();

            _isClosingConnection = true;

            StopSocketConnectionTimer();

            if (_socketListener != null)
            {
                _socketListener.Dispose();
                _socketListener = null;
            }
            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }

            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                // Uses the port from the current session before it is reset to 0 below; when no
                // port was bound, CloseUsbPort returns early.
                CloseUsbPort(_clipboardSocketPort);
            }
            _clipboardSocketPort = 0;

            if (_clipboardSocketStatus == ClipboardSocketStatus.Connecting)
            {
                await Commands.SocketServerConnectionFailedCommand.Send(SocketServerType.Clipboard);
            }

            _clipboardSocketStatus = ClipboardSocketStatus.Idle;
            _isClosingConnection = false;
        }

        /// <summary>
        /// Both a live socket and the Connected status are required; after CloseConnection the
        /// socket is null and the status is Idle, so this returns false.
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
    }
}
