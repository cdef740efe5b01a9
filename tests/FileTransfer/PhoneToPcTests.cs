using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Messages;
using Windows.Foundation;
using Windows.System;
using Xunit;

namespace Quavilor.Tests.FileTransfer
{
    public class PhoneToPcTests
    {
        /// <summary>
        /// The store app, launched by the PC for the files the phone offers (sec-uap-valnoria:share?Tag=FileTransfer;ID=),
        /// reads the transfer the PC saved under that ID, records it (AddFileContents) and starts receiving it
        /// (StartFileSharing), as it does when it is launched that way. Gives the transfer.
        /// </summary>
        internal static async Task<FileTransferMsg> AcceptLaunchedTransfer(StoreApp storeApp, int launchedBefore)
        {
            Uri launched = null;
            Assert.True(await PhoneSession.Until(() => (launched = Launcher.LaunchedUris.Skip(launchedBefore).LastOrDefault(u => u.OriginalString.StartsWith("sec-uap-valnoria:share?Tag=FileTransfer;ID="))) != null));
            var transfer = new FileTransferMsgEx(launched.OriginalString.Split('=').Last());
            Assert.True(await transfer.LoadDataFromStorage());
            var data = transfer.Data;
            string tag = storeApp.Call<string>("AddFileContents", data.CreatedTicks, data.FileNames.ToList(), data.FileSizes.ToList(), data.FileGuids.ToList(), data.FolderGuids.ToList(), data.FileTokens.ToList(), data.UniqueIds.ToList(), data.RelativeFilePaths.ToList(), data.DropFolderPaths.ToList(), false);
            // The records are stored on their own after the call returns.
            Assert.True(await PhoneSession.UntilAsync(async () => await NotificationDataManager.Instance.GetNotification(data.UniqueIds.Last()) != null));
            storeApp.Call("StartFileSharing", string.Empty, string.Empty, data.FileGuids.ToList(), data.FolderGuids.ToList(), data.FileNames.ToList(), data.FileSizes.ToList(), data.RelativeFilePaths.ToList(), data.DropFolderPaths.ToList(), false, new Point(-1, -1), data.UniqueIds.ToList(), tag);
            return data;
        }

        internal static byte[] Bytes(int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public async Task PhoneShareStart_BringsTheFilesIntoTheIncomingFolder_StoredWithTheirFiles()
        {
            using (var incoming = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                // A file of that name is already in the incoming folder: the new one gets a name of its own.
                File.WriteAllText(Path.Combine(incoming.Path, "report.txt"), "mine");
                var files = new Dictionary<string, byte[]> { { "report.txt", Bytes(2000) }, { "movie.mp4", Bytes(600000) } };
                var shareIds = new Dictionary<string, string>();
                int launchedBefore = Launcher.LaunchedUris.Count;

                phone.OfferFiles(files, shareIds);
                var transfer = await AcceptLaunchedTransfer(session.StoreApp, launchedBefore);
                Assert.Equal(new[] { "report (1).txt", "movie.mp4" }, transfer.FileNames);

                phone.ConnectSockets();
                foreach (var file in files)
                {
                    var completed = phone.SendFile(shareIds[file.Key], file.Value);
                    Assert.True(completed.IsSuccess);
                    Assert.False(completed.IsSend);
                }

                Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(incoming.Path, "report.txt")));
                Assert.Equal(files["report.txt"], File.ReadAllBytes(Path.Combine(incoming.Path, "report (1).txt")));
                Assert.Equal(files["movie.mp4"], File.ReadAllBytes(Path.Combine(incoming.Path, "movie.mp4")));

                // The records are updated on their own after the store app is told.
                Assert.True(await PcToPhoneTests.Becomes(shareIds["report.txt"], FileShareStatus.Received));
                Assert.True(await PcToPhoneTests.Becomes(shareIds["movie.mp4"], FileShareStatus.Received));
                var records = await NotificationDataManager.Instance.GetNotifications("Defer_" + transfer.CreatedTicks);
                Assert.Equal(2, records.Count);
                Assert.All(records, r => Assert.Equal(incoming.Path, r.ReceivedFolderPath));
            }
        }

        /// <summary>
        /// A phone that still has files to send when a batch ends keeps the share open, though the PC has nothing
        /// queued: the PC takes its next batch up by itself, over the same sockets.
        /// </summary>
        [Fact]
        public async Task APhoneWithFilesLeftToSend_KeepsTheShareOpen_ThePcTakesItsNextBatchUp()
        {
            using (var incoming = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                var first = new Dictionary<string, byte[]> { { "first.txt", Bytes(1000) } };
                var second = new Dictionary<string, byte[]> { { "second.txt", Bytes(1500) } };
                var shareIds = new Dictionary<string, string>();

                int launchedBefore = Launcher.LaunchedUris.Count;
                phone.OfferFiles(first, shareIds);
                await AcceptLaunchedTransfer(session.StoreApp, launchedBefore);
                phone.ConnectSockets();
                Assert.True(phone.SendFile(shareIds["first.txt"], first["first.txt"], remainCount: 1).IsSuccess);
                Assert.Null(session.StoreApp.WaitForCallback("OnFileTransferFinished", 1000));

                phone.OfferFiles(second, shareIds);
                Assert.True(phone.SendFile(shareIds["second.txt"], second["second.txt"]).IsSuccess);
                Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                Assert.Equal(second["second.txt"], File.ReadAllBytes(Path.Combine(incoming.Path, "second.txt")));
            }
        }

        [Fact]
        public async Task AFileThatFailsMidTransfer_IsReportedFailed_AndResumesWhereItStoppedWhenSentAgain()
        {
            using (var incoming = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            {
                var bytes = Bytes(100000);
                var files = new Dictionary<string, byte[]> { { "photo.jpg", bytes } };
                var shareIds = new Dictionary<string, string>();
                string target = Path.Combine(incoming.Path, "photo.jpg");

                using (var phone = new SharePhone(session.Phone))
                {
                    int launchedBefore = Launcher.LaunchedUris.Count;
                    phone.OfferFiles(files, shareIds);
                    await AcceptLaunchedTransfer(session.StoreApp, launchedBefore);
                    phone.ConnectSockets();

                    // The phone's share socket goes down after 40000 of the file's bytes: the PC tells the phone and the
                    // store app that the file failed, and the share ends.
                    phone.SendFile(shareIds["photo.jpg"], bytes, 40000);
                    var completed = session.Phone.WaitFor("RecvSocketTransferCompletedCommand");
                    Assert.NotNull(completed);
                    Assert.False(completed.Message.Body.SocketTransferCompleted.IsSuccess);
                    Assert.NotNull(PcToPhoneTests.WaitForProgress(session.StoreApp, p => p.ShareId == shareIds["photo.jpg"] && p.Status == (int)FileShareStatus.ReceivingFailed));
                    Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                    Assert.True(await PcToPhoneTests.Becomes(shareIds["photo.jpg"], FileShareStatus.ReceivingFailed));
                }

                // What came is kept; the rest is short of the whole file.
                long kept = new FileInfo(target).Length;
                Assert.InRange(kept, 1, 40000);
                Assert.Equal(bytes.Take((int)kept), File.ReadAllBytes(target));

                // The phone sends the file again (same share): the PC takes it up at the bytes it has.
                using (var phone = new SharePhone(session.Phone))
                {
                    int launchedBefore = Launcher.LaunchedUris.Count;
                    phone.OfferFiles(files, shareIds, shareIds["photo.jpg"]);
                    var transfer = await AcceptLaunchedTransfer(session.StoreApp, launchedBefore);
                    Assert.Equal(new[] { "photo.jpg" }, transfer.FileNames);
                    phone.ConnectSockets();
                    var completed = phone.SendFile(shareIds["photo.jpg"], bytes, expectedOffset: kept);
                    Assert.True(completed.IsSuccess);
                    Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                }
                Assert.Equal(bytes, File.ReadAllBytes(target));
                Assert.True(await PcToPhoneTests.Becomes(shareIds["photo.jpg"], FileShareStatus.Received));
            }
        }
    }
}
