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

        [Fact]
        public async Task RegisterFileWatcher_WatchesEachDrive_AndAFileCreatedThereReachesTheStoreApp()
        {
            using (var folder = await TempFlowFolder.CreateAsync())
            using (var session = await PhoneSession.StartAsync())
            {
                // The drop marker is watched on every drive (here "/"; under Mono its whole tree cannot be watched, as
                // /proc holds folders no one may list: the code logs it and goes on).
                session.StoreApp.Call("RegisterFileWatcher", DropMarker);
                Assert.True(await PhoneSession.Until(() => FileCheckTests.LogLines("[FlowSessionManager.2][RegisterFileWatcherForPath]").Any(l => l.Contains("fileName : " + DropMarker + ", path : /"))));

                // A drop folder watched the same way: a marker dropped there is reported to the store app.
                string marker = Path.Combine(folder.Path, "Desktop", DropMarker);
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                using (var watcher = FlowSessionManager.Instance.RegisterFileWatcherForPath(DropMarker, folder.Path))
                {
                    Assert.NotNull(watcher);
                    File.WriteAllText(marker, string.Empty);

                    var changed = session.StoreApp.WaitForCallback("OnFileSystemChanged");
                    Assert.NotNull(changed);
                    Assert.Equal(marker, StoreApp.Parameter(changed, 0));

                    // The store app removes the marker once it has the drop folder.
                    session.StoreApp.Call("RemoveFile", marker);
                    Assert.True(await PhoneSession.Until(() => !File.Exists(marker)));
                }
                session.StoreApp.Call("DeregisterFileWatcher", true, string.Empty);
            }
        }
    }
}
