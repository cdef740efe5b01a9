using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Xunit;

namespace Quavilor.Tests.FileTransfer
{
    public class DragAndDropTests
    {
        private const string DropMarker = "~ValnoRia.tmp";

        [Fact]
        public async Task PhoneDragStart_GivesOnDragStart_AndReturnDragStartAnswersThePhone()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var files = new List<FileDataContract>
                {
                    new FileDataContract { FileName = "photo.jpg", FileSize = 1234 },
                    new FileDataContract { FileName = "notes.txt", FileSize = 56 },
                };
                session.Phone.Send("RecvDragStartCommand", new FlowMessageBody { DragStart = new DragStartDataContract { FileList = files, Thumbnail = PhoneCommands.Png } });

                var callback = session.StoreApp.WaitForCallback("OnDragStart");
                Assert.NotNull(callback);
                string json = (string)StoreApp.Parameter(callback, 0);
                var drag = JsonDataSerializer.Deserialize<DragStartEventArgs>(json);
                Assert.Equal(new[] { "photo.jpg", "notes.txt" }, drag.FileList.Select(f => f.FileName));
                Assert.Equal(new[] { 1234L, 56L }, drag.FileList.Select(f => f.FileSize));
                // The phone's thumbnail is saved beside the app's data, under the name the store app is given.
                Assert.StartsWith("drag_", drag.ThumbnailFileName);
                Assert.True(File.Exists(Path.Combine(FlowFolders.LocalFolder, drag.ThumbnailFileName)));

                // The store app takes the drag: the phone is answered with the files.
                session.StoreApp.Call("ReturnDragStart", json);
                var answer = session.Phone.WaitFor("RecvDragStartCommand");
                Assert.NotNull(answer);
                Assert.Equal(new[] { "photo.jpg", "notes.txt" }, answer.Message.Body.DragStart.FileList.Select(f => f.FileName));
            }
        }

        /// <summary>
        /// The store app's SetDropProcessInformation (dispatched on its own, so its failure reaches no one) takes the
        /// foreground window's process and title from user32, which is not here.
        /// </summary>
        [Fact]
        public void SetDropProcessInformation_AsksUser32ForTheForegroundWindow()
        {
            var e = Assert.ThrowsAny<TypeLoadException>(() => ConnectionManagerService.ChildService.Instance.SetDropProcessInformation());
            Assert.Contains("GetForegroundWindow", e.Message);
        }

        /// <summary>
        /// RegisterFileWatcher puts one watcher on each drive for the drop marker (RegisterFileWatcherForPath on the drive's
        /// root, with its subfolders). Under Mono on Linux the only drive is "/", whose whole tree the watcher would walk
        /// (seconds, then it fails at /proc, which no one may list; the code logs it and goes on): the test gives the
        /// per-drive watcher a temp folder for the drive.
        /// </summary>
        [Fact]
        public async Task DropFolderWatcher_ReportsTheDropMarkerToTheStoreApp_AndRemoveFileTakesItAway()
        {
            using (var folder = await TempFlowFolder.CreateAsync())
            using (var session = await PhoneSession.StartAsync())
            {
                string other = Path.Combine(folder.Path, "Desktop", "other.tmp");
                string marker = Path.Combine(folder.Path, "Desktop", DropMarker);
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                using (var watcher = FlowSessionManager.Instance.RegisterFileWatcherForPath(DropMarker, folder.Path))
                {
                    Assert.NotNull(watcher);
                    File.WriteAllText(other, string.Empty);
                    File.WriteAllText(marker, string.Empty);

                    // Only the marker is reported, with its full path: the store app learns the drop folder from it.
                    var changed = session.StoreApp.WaitForCallback("OnFileSystemChanged");
                    Assert.NotNull(changed);
                    Assert.Equal(marker, StoreApp.Parameter(changed, 0));

                    session.StoreApp.Call("RemoveFile", marker);
                    Assert.True(await PhoneSession.Until(() => !File.Exists(marker)));
                    Assert.True(File.Exists(other));
                }
            }
        }
    }
}
