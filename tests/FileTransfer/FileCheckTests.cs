/*
 * Checks the store app's file queries against real files in a temporary folder, and how the app
 * reacts when recorded files disappear from disk. Each test opens a temporary folder and a store
 * app connection (or a full phone session). The `using` blocks close them in reverse order, so the
 * folder outlives the connection. The record test adds records through the same helper the sending
 * tests use, then deletes files and checks which records get marked. LogLines rereads every `.log`
 * file on each call, so the launch test can poll it until the expected line appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Xunit;

namespace Quavilor.Tests.FileTransfer
{
    public class FileCheckTests
    {
        /// <summary>The lines of the program's log (the logging channel's files beside the app's data) that hold the text.</summary>
        internal static List<string> LogLines(string text)
        {
            // The root comes from the environment variable; if it is unset, `Directory.GetFiles`
            // gets null and throws instead of returning no lines.
            string root = Environment.GetEnvironmentVariable("QUAVILOR_APPDATA");
            // The search covers every subfolder and reads each file whole on every call. Matching
            // uses `Contains`, an ordinal, case-sensitive substring test.
            return Directory.GetFiles(root, "*.log", SearchOption.AllDirectories)
                .SelectMany(f => File.ReadAllLines(f))
                .Where(l => l.Contains(text))
                .ToList();
        }

        [Fact]
        public async Task FileChecks_FollowTheFilesOnDisk()
        {
            using (var folder = await TempFlowFolder.CreateAsync())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                string full = Path.Combine(folder.Path, "full.txt");
                string empty = Path.Combine(folder.Path, "empty.txt");
                string missing = Path.Combine(folder.Path, "missing.txt");
                // The file holds 123 zero bytes, which is why `GetFileSize` is expected to give
                // exactly `123L`.
                File.WriteAllBytes(full, new byte[123]);
                File.WriteAllBytes(empty, new byte[0]);

                Assert.True(storeApp.Call<bool>("IsFileExist", full));
                Assert.False(storeApp.Call<bool>("IsFileExist", missing));
                Assert.Equal(123L, storeApp.Call<long>("GetFileSize", full));
                // A file is available once it has its bytes: an empty one is still being written.
                Assert.True(storeApp.Call<bool>("IsFileAvailable", full));
                Assert.False(storeApp.Call<bool>("IsFileAvailable", empty));
                Assert.False(storeApp.Call<bool>("IsFileAvailable", missing));
                Assert.True(storeApp.Call<bool>("IsFolderAccessible", folder.Path));
                // The path is a subfolder that is never created, so it stands for a folder that
                // does not exist.
                Assert.False(storeApp.Call<bool>("IsFolderAccessible", Path.Combine(folder.Path, "none")));
                // The folder probe leaves nothing behind.
                Assert.Equal(new[] { empty, full }, Directory.GetFiles(folder.Path).OrderBy(x => x));
            }
        }

        [Fact]
        public async Task CheckFileExist_AndCheckFilesExist_MarkTheRecordsOfFilesGoneFromDisk()
        {
            using (var folder = await TempFlowFolder.CreateAsync())
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                var files = new PcToPhoneTests.Outgoing();
                // The sizes 10, 20 and 30 only need to be nonzero and distinct. Index 0 stays on
                // disk, index 1 is deleted before the single check and index 2 before the bulk
                // check.
                files.Add(folder.Path, "kept.txt", 10);
                files.Add(folder.Path, "deleted.txt", 20);
                files.Add(folder.Path, "later.txt", 30);
                await files.AddFileContents(storeApp);
                try
                {
                    File.Delete(files.Paths[1]);
                    Assert.True(storeApp.Call<bool>("CheckFileExist", files.Paths[0]));
                    Assert.False(storeApp.Call<bool>("CheckFileExist", files.Paths[1]));
                    // A path with no record gives the same false as a deleted one.
                    Assert.False(storeApp.Call<bool>("CheckFileExist", Path.Combine(folder.Path, "never-recorded.txt")));
                    // The single check's marking is read once, right after the call returns.
                    Assert.True((await NotificationDataManager.Instance.GetNotification(files.UniqueIds[1])).IsFileDeleted);

                    File.Delete(files.Paths[2]);
                    storeApp.Call("CheckFilesExist");
                    // The bulk check takes no arguments, so its mark on the third record is polled
                    // for instead of read once.
                    Assert.True(await PhoneSession.UntilAsync(async () => (await NotificationDataManager.Instance.GetNotification(files.UniqueIds[2])).IsFileDeleted));
                    // The file still on disk must stay unmarked after the bulk pass.
                    Assert.False((await NotificationDataManager.Instance.GetNotification(files.UniqueIds[0])).IsFileDeleted);
                }
                finally
                {
                    // The store app deletes the records it made (they would count as files still to share).
                    storeApp.Call("DeleteNotificationData", files.UniqueIds, (int)NotificationDataType.FlowHistory, null);
                    // This runs in `finally`, so the records are removed even when an assertion
                    // above fails. The wait ends once the first record can no longer be found.
                    Assert.True(await PhoneSession.UntilAsync(async () => await NotificationDataManager.Instance.GetNotification(files.UniqueIds[0]) == null));
                }
            }
        }

        [Fact]
        public async Task LaunchFile_StartsTheFile_ThenMovesItsWindowToTheFrontThroughUser32()
        {
            using (var folder = await TempFlowFolder.CreateAsync())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                // As App.OnStartup starts the program's log.
                LogManager.Instance.Start("ValnoRiaConnectionManagerService_Channel");
                string marker = Path.Combine(folder.Path, "launched");
                string file = Path.Combine(folder.Path, "open.sh");
                // The script only touches a marker file, so the marker's appearance proves the
                // launch actually ran it. Single quotes keep a folder path with spaces intact.
                File.WriteAllText(file, "#!/bin/sh\ntouch '" + marker + "'\n");
                // `WaitForExit` ensures the script is executable before `LaunchFile` runs it.
                System.Diagnostics.Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();

                storeApp.Call("LaunchFile", file);

                Assert.True(await PhoneSession.Until(() => File.Exists(marker)));
                // The window is brought to the front through user32, which is not here: the failure is logged.
                Assert.True(await PhoneSession.Until(() => LogLines("[ChildService][LaunchFile]").Any(l => l.Contains("Error") && l.Contains("IsIconic"))));
            }
        }
    }
}
