using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.DataContracts;
using Windows.Storage;

namespace Quavilor.Tests.FileTransfer
{
    /// <summary>
    /// The phone's side of a file share, over a started session: it connects to the share sockets that the PC announces
    /// (the file-share socket, then the connection-check socket), answers the start and completed commands of each file,
    /// and moves the file's bytes encrypted with the session key, as the PC's SocketController does on its side.
    /// </summary>
    internal sealed class SharePhone : IDisposable
    {
        private readonly Phone _phone;
        private readonly SessionKeyManager _cipher;
        private TcpClient _data;
        private TcpClient _check;

        public SharePhone(Phone phone)
        {
            _phone = phone;
            // The same key as the PC's: made from the authenticated device in the settings.
            _cipher = SessionKeyManager.Create();
        }

        /// <summary>The share-start command the PC sent (its contents list); null when none comes in time.</summary>
        public List<ShareContentsDataContract> WaitForShareStart()
        {
            return _phone.WaitFor("RecvShareStartCommand")?.Message.Body.ShareContentsList;
        }

        /// <summary>Connects to the socket servers the PC announces: the file-share socket, then the connection check.</summary>
        public void ConnectSockets()
        {
            _data = Connect("FILE_SHARE");
            _check = Connect("FILE_SHARE_CONNECTION_CHECK");
        }

        private TcpClient Connect(string type)
        {
            int port = WaitForServer(type);
            var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            client.NoDelay = true;
            return client;
        }

        /// <summary>The port of the next socket server the PC announces, of that type; the phone does not connect.</summary>
        public int WaitForServer(string type)
        {
            var opened = _phone.WaitFor("RecvSocketServerOpenedCommand");
            if (opened == null) throw new TimeoutException("No socket server opened for " + type);
            Assert(opened.Message.Body.SocketServerInfo.Type == type, "server " + type);
            return opened.Message.Body.SocketServerInfo.Port;
        }

        /// <summary>Waits for the PC's start command of a file it sends and answers it: the phone is ready at offset 0.</summary>
        public TransferStartDataContract AnswerStart(string shareId)
        {
            var start = _phone.WaitFor("RecvSocketTransferStartCommand");
            if (start == null) throw new TimeoutException("No transfer start for " + shareId);
            Assert(start.Message.Body.SocketTransferStart.ShareId == shareId, "start for " + shareId);
            _phone.Send("RecvSocketTransferStartCommand", new FlowMessageBody { SocketTransferStart = new TransferStartDataContract { ShareId = shareId, Offset = 0, RemainCount = 0 } });
            return start.Message.Body.SocketTransferStart;
        }

        /// <summary>Waits for the PC's completed command of a file it sends and answers it with the phone's result.</summary>
        public TransferCompletedDataContract AnswerCompleted(string shareId, bool isSuccess)
        {
            var completed = _phone.WaitFor("RecvSocketTransferCompletedCommand");
            if (completed == null) throw new TimeoutException("No transfer completed for " + shareId);
            Assert(completed.Message.Body.SocketTransferCompleted.ShareId == shareId, "completed for " + shareId);
            _phone.Send("RecvSocketTransferCompletedCommand", new FlowMessageBody { SocketTransferCompleted = new TransferCompletedDataContract { IsSuccess = isSuccess, ShareId = shareId, IsSend = false, RemainCount = 0 } });
            return completed.Message.Body.SocketTransferCompleted;
        }

        /// <summary>
        /// Receives one file the PC sends: answers its start command, reads and decrypts its bytes, answers its completed
        /// command, each answer after the given delay. Gives the plain bytes.
        /// </summary>
        public byte[] ReceiveFile(string shareId, long size, int answerDelayMilliseconds = 0)
        {
            Thread.Sleep(answerDelayMilliseconds);
            AnswerStart(shareId);
            var encrypted = Read(_data.GetStream(), size);
            Thread.Sleep(answerDelayMilliseconds);
            Assert(AnswerCompleted(shareId, true).IsSuccess, "completed with success for " + shareId);
            return _cipher.DecryptData(encrypted);
        }

        /// <summary>The phone offers files to the PC (its share-start command), each a FILE with its name, size and share id.</summary>
        public void OfferFiles(IEnumerable<KeyValuePair<string, byte[]>> files, Dictionary<string, string> shareIds, string sameShareId = null)
        {
            var contents = new List<ShareContentsDataContract>();
            foreach (var file in files)
            {
                var shareId = sameShareId ?? Guid.NewGuid().ToString();
                shareIds[file.Key] = shareId;
                contents.Add(new ShareContentsDataContract { ContentType = "FILE", ShareId = shareId, FileInfoData = new FileDataContract { FileName = file.Key, FileSize = file.Value.Length } });
            }
            _phone.Send("RecvShareStartCommand", new FlowMessageBody { ShareContentsList = contents });
        }

        /// <summary>
        /// Sends one file to the PC: the phone's start command, the PC's start (with the offset it resumes at), the
        /// encrypted bytes (from that offset; only the first count bytes when count is given, as a phone that fails mid
        /// transfer: its share socket then goes down and null is given), then the phone's completed command (with the
        /// number of files the phone has left to send) and the PC's. Gives the PC's completed command (null when none).
        /// </summary>
        public TransferCompletedDataContract SendFile(string shareId, byte[] bytes, int count = -1, bool isSuccess = true, long expectedOffset = 0, int remainCount = 0)
        {
            _phone.Send("RecvSocketTransferStartCommand", new FlowMessageBody { SocketTransferStart = new TransferStartDataContract { ShareId = shareId, Offset = 0, RemainCount = 0 } });
            var start = _phone.WaitFor("RecvSocketTransferStartCommand");
            if (start == null) throw new TimeoutException("No transfer start from the PC for " + shareId);
            Assert(start.Message.Body.SocketTransferStart.ShareId == shareId, "start for " + shareId);
            long offset = start.Message.Body.SocketTransferStart.Offset;
            Assert(offset == expectedOffset, "offset " + offset + " for " + shareId);
            var rest = new byte[bytes.Length - offset];
            Array.Copy(bytes, offset, rest, 0, rest.Length);
            var encrypted = _cipher.EncryptData(rest);
            var stream = _data.GetStream();
            stream.Write(encrypted, 0, count < 0 ? encrypted.Length : count);
            stream.Flush();
            if (count >= 0)
            {
                // The phone fails mid transfer: its share socket goes down.
                _data.Close();
                return null;
            }
            _phone.Send("RecvSocketTransferCompletedCommand", new FlowMessageBody { SocketTransferCompleted = new TransferCompletedDataContract { IsSuccess = isSuccess, ShareId = shareId, IsSend = true, RemainCount = remainCount } });
            return _phone.WaitFor("RecvSocketTransferCompletedCommand")?.Message.Body.SocketTransferCompleted;
        }

        private static byte[] Read(NetworkStream stream, long size)
        {
            var bytes = new byte[size];
            int offset = 0;
            stream.ReadTimeout = 15000;
            while (offset < size)
            {
                int read = stream.Read(bytes, offset, (int)(size - offset));
                if (read <= 0) throw new IOException("The PC closed the share socket after " + offset + " bytes.");
                offset += read;
            }
            return bytes;
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition) throw new InvalidOperationException("Unexpected command: " + what);
        }

        public void Dispose()
        {
            _data?.Close();
            _check?.Close();
        }
    }

    /// <summary>
    /// The incoming folder set to a new temp folder through its setting (FlowFolders, with its access token), so that
    /// nothing lands in the user's folders; Dispose puts the setting back and removes the folder.
    /// </summary>
    internal sealed class TempFlowFolder : IDisposable
    {
        private readonly string _previousFolder = FlowFolders.IncomingFolder;
        private readonly string _previousToken = FlowFolders.IncomingFolderToken;

        private TempFlowFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static async Task<TempFlowFolder> CreateAsync()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavilor-flow-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            var folder = new TempFlowFolder(path);
            FlowFolders.SetFlowFolder(await StorageFolder.GetFolderFromPathAsync(path));
            return folder;
        }

        public void Dispose()
        {
            FlowFolders.IncomingFolder = _previousFolder;
            FlowFolders.IncomingFolderToken = _previousToken;
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The store app's process ("ValnoRia") seen running, as the service checks it before it reports a finished
    /// transfer: a short-lived process of that name, ended by Dispose.
    /// </summary>
    internal sealed class StoreAppProcess : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder;

        public StoreAppProcess()
        {
            _folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavilor-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            string program = System.IO.Path.Combine(_folder, "ValnoRia");
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x \"" + program + "\"")?.WaitForExit();
            _process = Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false });
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(2000);
            }
            catch (Exception) { }
            _process.Dispose();
            try { Directory.Delete(_folder, true); } catch (Exception) { }
        }
    }
}
