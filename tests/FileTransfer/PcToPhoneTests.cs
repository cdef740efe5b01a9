/*
 * Drives PC-to-phone sharing end to end, calling the store app's methods by name and playing the
 * phone through a session and a share-socket helper. `Outgoing` writes files to disk and keeps one
 * parallel list per argument. The required order is: `Add` each file, then `AddFileContents`,
 * which returns the tag and waits for the records, then `StartFileSharing` with that tag. Progress
 * callbacks are decoded from JSON by `Progress`, and `WaitForProgress` filters them. `Becomes`
 * polls the stored record of a share until it reaches a status. The tests cover a full transfer,
 * cancellation before the phone connects, a canceled share's timeout, a missing file, status
 * updates, text and link shares, and a phone-to-PC request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.Foundation;
using Xunit;

namespace Quavilor.Tests.FileTransfer
{
    public class PcToPhoneTests
    {
        /// <summary>
        /// Entry i of every list describes the same file, so files must only be appended through
        /// `Add` to keep the lists aligned.
        /// </summary>
        internal sealed class Outgoing
        {
            /// <summary>
            /// Captured at construction and passed as the first argument of `AddFileContents`. The
            /// full-transfer test expects the returned tag to equal it, so each new `Outgoing`
            /// yields a fresh tag.
            /// </summary>
            public string Ticks = DateTime.UtcNow.Ticks.ToString();
            public List<string> Paths = new List<string>();
            public List<ulong> Sizes = new List<ulong>();
            public List<Guid> ShareIds = new List<Guid>();
            public List<Guid> FolderIds = new List<Guid>();
            public List<string> Tokens = new List<string>();
            public List<Guid> UniqueIds = new List<Guid>();
            public List<string> RelativePaths = new List<string>();
            public List<string> DropPaths = new List<string>();
            public List<byte[]> Contents = new List<byte[]>();

            public void Add(string folder, string relativePath, int size, Guid folderId = default(Guid))
            {
                // The relative path uses backslashes and is rebuilt with the platform separator.
                // For example, `"Photos\\c.png"` becomes folder/Photos/c.png, and the next line
                // creates Photos.
                string path = Path.Combine(new[] { folder }.Concat(relativePath.Split('\\')).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var bytes = new byte[size];
                // Seeding with the size makes the content repeatable for a given size. Two files
                // of equal size therefore get identical bytes.
                new Random(size).NextBytes(bytes);
                File.WriteAllBytes(path, bytes);
                Paths.Add(path);
                Sizes.Add((ulong)size);
                ShareIds.Add(Guid.NewGuid());
                // The default `Guid.Empty` marks a loose file; any other id groups the file into
                // that folder.
                FolderIds.Add(folderId);
                // Tokens count from 1 by position, so the first file gets `"token-1"`, as the
                // full-transfer test asserts.
                Tokens.Add("token-" + Paths.Count);
                UniqueIds.Add(Guid.NewGuid());
                // Only files inside a folder carry their relative path; loose files send an empty
                // string.
                RelativePaths.Add(folderId == Guid.Empty ? string.Empty : relativePath);
                DropPaths.Add(string.Empty);
                Contents.Add(bytes);
            }

            /// <summary>
            /// The store app records the files it is about to send, as it does before StartFileSharing, and waits until
            /// they are stored (the records are stored on their own after the call returns).
            /// </summary>
            public async Task<string> AddFileContents(StoreApp storeApp)
            {
                // The wait uses the last file as its sentinel. It ends when that file has a record
                // under its UniqueId, or when a folder record under `"Defer_"` plus the tag lists
                // the file's share id.
                string tag = storeApp.Call<string>("AddFileContents", Ticks, Paths, Sizes, ShareIds, FolderIds, Tokens, UniqueIds, RelativePaths, DropPaths, true);
                Assert.True(await PhoneSession.UntilAsync(async () => await NotificationDataManager.Instance.GetNotification(UniqueIds.Last()) != null || (await NotificationDataManager.Instance.GetNotifications("Defer_" + tag))?.Any(r => r.IsFolderTransfer && r.Files.Any(f => f.ShareID == ShareIds.Last().ToString())) == true));
                return tag;
            }

            public void StartFileSharing(StoreApp storeApp, string tag)
            {
                // The arguments come in a different order than for `AddFileContents`: share and
                // folder ids first, then paths and sizes. The UniqueIds and the tag go last.
                storeApp.Call("StartFileSharing", "title", "body", ShareIds, FolderIds, Paths, Sizes, RelativePaths, DropPaths, true, new Point(-1, -1), UniqueIds, tag);
            }
        }

        internal static SocketProgressChangedEventArgs Progress(Windows.Foundation.Collections.ValueSet callback)
        {
            // A null callback, meaning nothing arrived in time, maps to null. Otherwise the
            // callback's first parameter is a JSON string holding the progress.
            return callback == null ? null : JsonDataSerializer.Deserialize<SocketProgressChangedEventArgs>((string)StoreApp.Parameter(callback, 0));
        }

        /// <summary>The next progress callback the store app gets that matches; null when none comes in time.</summary>
        internal static SocketProgressChangedEventArgs WaitForProgress(StoreApp storeApp, Func<SocketProgressChangedEventArgs, bool> match, int timeoutMilliseconds = 15000)
        {
            // Callbacks that do not match are consumed and dropped. Each wait gets the time left
            // before the deadline, never less than 1 ms, and the first empty wait ends the search
            // with null.
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.Now < deadline)
            {
                var progress = Progress(storeApp.WaitForCallback("OnFileTransferProgressChanged", Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds)));
                if (progress == null) return null;
                if (match(progress)) return progress;
            }
            return null;
        }

        /// <summary>Whether the record of that share comes to have that status in time (the records are read as stored).</summary>
        internal static Task<bool> Becomes(string shareId, FileShareStatus status, int timeoutMilliseconds = 15000)
        {
            // A share with no record yet yields null through `?.`, which reads as false, so
            // polling continues until the timeout.
            return PhoneSession.UntilAsync(async () => (await NotificationDataManager.Instance.GetNotificationByShareId(shareId))?.FileTransferStatus == status, timeoutMilliseconds);
        }

        [Fact]
        public async Task AddFileContentsAndStartFileSharing_SendTheFilesEncryptedToThePhone()
        {
            using (var source = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                var files = new Outgoing();
                var folderId = Guid.NewGuid();
                files.Add(source.Path, "a.txt", 1000);
                // At 700000 bytes, this file is far larger than the others.
                files.Add(source.Path, "b.bin", 700000);
                // The two Photos files share `folderId`, so they are sent as one folder transfer.
                files.Add(source.Path, "Photos\\c.png", 300, folderId);
                files.Add(source.Path, "Photos\\d.png", 400, folderId);

                string tag = await files.AddFileContents(session.StoreApp);
                Assert.Equal(files.Ticks, tag);
                // The transfer is recorded: two files and one folder holding its two files, each with its token.
                List<NotificationData> records = null;
                // `records` is assigned inside the lambda, so after the wait succeeds it holds the
                // last read list. The three records are the two loose files plus one for the
                // folder.
                Assert.True(await PhoneSession.UntilAsync(async () => (records = await NotificationDataManager.Instance.GetNotifications("Defer_" + tag))?.Count == 3));
                var folder = records.Single(r => r.IsFolderTransfer);
                Assert.Equal(folderId.ToString(), folder.ShareID);
                Assert.Equal(2, folder.Files.Count);
                Assert.Equal("token-1", records.Single(r => r.ShareID == files.ShareIds[0].ToString()).FileToken);
                // A loose file's record keeps its full path as the content.
                Assert.Equal(files.Paths[1], records.Single(r => r.ShareID == files.ShareIds[1].ToString()).Content);
                // The count is 4 because it counts files, not records: the folder record holds two
                // files.
                Assert.Equal(4, session.StoreApp.Call<int>("GetSharingFilesCount"));

                files.StartFileSharing(session.StoreApp, tag);

                var announced = phone.WaitForShareStart();
                // The phone is told of the shares in the same order as `ShareIds`, so index 2 is
                // c.png.
                Assert.Equal(files.ShareIds.Select(x => x.ToString()), announced.Select(x => x.ShareId));
                // The relative path reaches the phone with a forward slash in place of the
                // backslash.
                Assert.Equal("Photos/c.png", announced[2].FileInfoData.FileName);
                phone.ConnectSockets();
                Assert.True(session.StoreApp.Call<bool>("IsFileSharing"));

                for (int i = 0; i < files.Paths.Count; i++)
                {
                    // Each file's bytes, as received over the sockets, must equal exactly what was
                    // written to disk.
                    Assert.Equal(files.Contents[i], phone.ReceiveFile(files.ShareIds[i].ToString(), files.Contents[i].Length));
                }

                // The store app is told of each file's progress, the folder as one.
                Assert.NotNull(WaitForProgress(session.StoreApp, p => p.ShareId == files.ShareIds[1].ToString() && p.Status == (int)FileShareStatus.Sent));
                // The folder reports progress under its folder id, not under either file's share
                // id.
                Assert.NotNull(WaitForProgress(session.StoreApp, p => p.ShareId == folderId.ToString() && p.Status == (int)FileShareStatus.Sent));
                var finished = session.StoreApp.WaitForCallback("OnFileTransferFinished");
                Assert.NotNull(finished);
                // The finish callback's first parameter is the failure reason, and `None` means
                // the whole transfer succeeded.
                Assert.Equal((int)FileShareFailedReason.None, StoreApp.Parameter(finished, 0));
                Assert.False(session.StoreApp.Call<bool>("IsFileSharing"));
            }
        }

        [Fact]
        public async Task CancelFileTransfer_BeforeThePhoneConnects_TellsThePhoneAndClosesTheShareSocket()
        {
            using (var source = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                var files = new Outgoing();
                files.Add(source.Path, "a.txt", 1000);
                string tag = await files.AddFileContents(session.StoreApp);
                files.StartFileSharing(session.StoreApp, tag);
                Assert.NotNull(phone.WaitForShareStart());
                // The port of the share server is kept so the test can prove at the end that the
                // server no longer accepts connections.
                int port = phone.WaitForServer("FILE_SHARE");

                // The share is under way (its socket waits for the phone): the store app cannot turn the flag off.
                Assert.True(session.StoreApp.Call<bool>("IsFileSharing"));
                session.StoreApp.Call("SetFileSharing", false);
                // The pause gives the ignored `SetFileSharing` call time to take effect before the
                // flag is read again.
                await Task.Delay(200);
                Assert.True(session.StoreApp.Call<bool>("IsFileSharing"));

                string shareId = files.ShareIds[0].ToString();
                // The cancel names the record group (`"Defer_"` plus the tag) and the share ids to
                // stop within it.
                session.StoreApp.Call("CancelFileTransfer", "Defer_" + tag, new List<string> { shareId }, false);

                var stop = session.Phone.WaitFor("RecvShareStopCommand");
                Assert.NotNull(stop);
                // The stop command's result carries the id of the canceled share.
                Assert.Equal(shareId, stop.Message.Result);
                Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                Assert.False(session.StoreApp.Call<bool>("IsFileSharing"));
                Assert.True(await Becomes(shareId, FileShareStatus.SendingFailed));
                // No files are counted as still to share once the only share is canceled.
                Assert.Equal(0, session.StoreApp.Call<int>("GetSharingFilesCount"));
                // With no share under way, the flag follows the store app both ways.
                session.StoreApp.Call("SetFileSharing", true);
                Assert.True(await PhoneSession.Until(() => session.StoreApp.Call<bool>("IsFileSharing")));
                session.StoreApp.Call("SetFileSharing", false);
                Assert.True(await PhoneSession.Until(() => !session.StoreApp.Call<bool>("IsFileSharing")));
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // A refused connection on the old port shows the share socket was closed by
                    // the cancel.
                    Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => client.Connect("127.0.0.1", port));
                }
            }
        }

        /// <summary>
        /// A share canceled before the phone connects leaves no connect timeout behind: the next share, still under way
        /// when the canceled one's 30 seconds run out (the phone takes 15 seconds over each answer), is not ended by it.
        /// </summary>
        [Fact]
        public async Task AShareStartedAfterACanceledOne_OutlastsTheCanceledOnesConnectTimeout()
        {
            using (var source = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                var canceled = new Outgoing();
                canceled.Add(source.Path, "a.txt", 1000);
                string tag = await canceled.AddFileContents(session.StoreApp);
                canceled.StartFileSharing(session.StoreApp, tag);
                Assert.NotNull(phone.WaitForShareStart());
                // Waiting for the server ensures the cancel hits a share whose socket is already
                // listening, as in the previous test.
                phone.WaitForServer("FILE_SHARE");
                session.StoreApp.Call("CancelFileTransfer", "Defer_" + tag, new List<string> { canceled.ShareIds[0].ToString() }, false);
                Assert.NotNull(session.Phone.WaitFor("RecvShareStopCommand"));
                Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));

                var files = new Outgoing();
                files.Add(source.Path, "b.txt", 2000);
                // The second `Outgoing` has its own Ticks and therefore its own tag, separate from
                // the canceled share's group.
                files.StartFileSharing(session.StoreApp, await files.AddFileContents(session.StoreApp));
                Assert.NotNull(phone.WaitForShareStart());
                phone.ConnectSockets();
                // The longer receive timeout allows for the phone's slow answers.
                Assert.Equal(files.Contents[0], phone.ReceiveFile(files.ShareIds[0].ToString(), files.Contents[0].Length, 15000));

                // The share ends as done, not as a failed connection that the PC tells the phone to stop.
                Assert.Null(session.Phone.WaitFor("RecvShareStopCommand", 2000));
                // A success reason here shows the finish came from completion, not from the
                // canceled share's timeout.
                var finished = session.StoreApp.WaitForCallback("OnFileTransferFinished");
                Assert.NotNull(finished);
                Assert.Equal((int)FileShareFailedReason.None, StoreApp.Parameter(finished, 0));
            }
        }

        [Fact]
        public async Task StartFileSharing_OfAFileGoneFromDisk_ReportsItFailedToThePhoneAndTheStoreApp()
        {
            using (var source = await TempFlowFolder.CreateAsync())
            using (new StoreAppProcess())
            using (var session = await PhoneSession.StartAsync())
            using (var phone = new SharePhone(session.Phone))
            {
                var files = new Outgoing();
                files.Add(source.Path, "gone.txt", 1000);
                string tag = await files.AddFileContents(session.StoreApp);
                // The file is deleted after its record is made but before sharing starts, so only
                // the send step finds it missing.
                File.Delete(files.Paths[0]);
                files.StartFileSharing(session.StoreApp, tag);
                Assert.NotNull(phone.WaitForShareStart());
                phone.ConnectSockets();

                string shareId = files.ShareIds[0].ToString();
                phone.AnswerStart(shareId);
                // The phone reports the file as not completed, and the returned result must also
                // show failure.
                Assert.False(phone.AnswerCompleted(shareId, false).IsSuccess);

                Assert.NotNull(WaitForProgress(session.StoreApp, p => p.ShareId == shareId && p.Status == (int)FileShareStatus.SendingFailed));
                Assert.NotNull(session.StoreApp.WaitForCallback("OnFileTransferFinished"));
                // The failure must also be stored on the share's record, not only reported through
                // progress.
                Assert.True(await Becomes(shareId, FileShareStatus.SendingFailed));
            }
        }

        [Fact]
        public async Task UpdateFileTransferStatus_Cancelled_TellsThePhoneUnlessAllSharesStop()
        {
            using (var source = await TempFlowFolder.CreateAsync())
            using (var session = await PhoneSession.StartAsync())
            {
                var files = new Outgoing();
                files.Add(source.Path, "a.txt", 10);
                files.Add(source.Path, "b.txt", 20);
                await files.AddFileContents(session.StoreApp);

                // Both shares are set to `Cancelled` with the same call; only the last argument
                // differs, `true` here and `false` below.
                session.StoreApp.Call("UpdateFileTransferStatus", new List<Guid> { files.ShareIds[0] }, new List<int> { (int)FileShareStatus.Cancelled }, true);
                session.StoreApp.Call("UpdateFileTransferStatus", new List<Guid> { files.ShareIds[1] }, new List<int> { (int)FileShareStatus.Cancelled }, false);

                // Only the share stopped on its own is stopped on the phone.
                var stop = session.Phone.WaitFor("RecvShareStopCommand");
                Assert.NotNull(stop);
                // The first stop command the phone receives must name the second share.
                Assert.Equal(files.ShareIds[1].ToString(), stop.Message.Result);
                foreach (var shareId in files.ShareIds)
                {
                    // Both records end as `Cancelled`, whichever flag was passed.
                    Assert.True(await Becomes(shareId.ToString(), FileShareStatus.Cancelled));
                }
            }
        }

        [Fact]
        public async Task SendShareContent_TextIsRecordedAndSentToThePhone_CancelShareContentFailsIt()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                Guid sent = Guid.NewGuid(), cancelled = Guid.NewGuid();
                session.StoreApp.Call("SendShareContent", "TEXT", "Note", "line1\r\nline2", sent, Guid.NewGuid(), "text-" + sent);

                var start = session.Phone.WaitFor("RecvShareStartCommand");
                Assert.NotNull(start);
                var content = start.Message.Body.ShareContentsList.Single();
                Assert.Equal("TEXT", content.ContentType);
                Assert.Equal(sent.ToString(), content.ShareId);
                // Each of the CR and LF becomes a newline, so `"line1\r\nline2"` arrives as
                // `"line1\n\nline2"`.
                Assert.Equal("line1\n\nline2", content.TextInfoData.Body);
                // Once announced to the phone, the text's record waits in `Connecting` until the
                // phone acknowledges it.
                Assert.True(await Becomes(sent.ToString(), FileShareStatus.Connecting));

                // The phone acknowledges the text (no remaining count): the record is sent.
                session.Phone.Send("RecvSocketTransferCompletedCommand", new FlowMessageBody
                {
                    SocketTransferCompleted = new TransferCompletedDataContract { IsSuccess = true, ShareId = sent.ToString(), IsSend = false, RemainCount = -1 },
                });
                Assert.True(await Becomes(sent.ToString(), FileShareStatus.Sent));

                // A link is sent the same way as text, with its own share id and record.
                session.StoreApp.Call("SendShareContent", "URL", "Link", "https://example.com/a", cancelled, Guid.NewGuid(), "text-" + cancelled);
                Assert.NotNull(session.Phone.WaitFor("RecvShareStartCommand"));
                session.StoreApp.Call("CancelShareContent", cancelled.ToString());
                // Canceling shared content leaves its record `Failed`, not `Cancelled`.
                Assert.True(await Becomes(cancelled.ToString(), FileShareStatus.Failed));
            }
        }

        [Fact]
        public async Task RequestFileTransferFromPhoneToPCTest_AsksThePhoneForFilesOfThatType()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                session.StoreApp.Call("RequestFileTransferFromPhoneToPCTest", "test-1", "P", 3);

                var request = session.Phone.WaitFor("RecvTransferPhoneToPCTestCommand");
                Assert.NotNull(request);
                // The request's result must carry the requested type `"P"`; the count of 3 is not
                // checked.
                Assert.Equal("P", request.Message.Result);
            }
        }
    }
}
