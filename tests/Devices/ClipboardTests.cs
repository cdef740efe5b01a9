using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Windows.Devices.WiFiDirect;
using Windows.Storage;
using Xunit;

namespace Quavilor.Tests.Devices
{
    public class ClipboardTests
    {
        private static ClipboardData Data(object[] callback) => JsonDataSerializer.Deserialize<ClipboardData>((string)callback[0]);

        private static bool IsRequest(object[] callback, ClipboardEventRequestType type) => Data(callback).EventRequestType == (int)type;

        /// <summary>
        /// The store app starts the clipboard: the phone is asked to sync and told the clipboard socket, and once it
        /// connects there the store app hears Connected and the request to watch the clipboard.
        /// </summary>
        private static async Task<TcpClient> StartClipboard(PhoneSession session, Callbacks callbacks)
        {
            session.StoreApp.Call("StartClipboard");
            var sync = session.Phone.WaitFor("RecvClipdataSyncCommand");
            Assert.True(sync.Message.Body.Clipboard.IsSync);
            return await ConnectClipboardSocket(session.Phone, callbacks, "127.0.0.1");
        }

        /// <summary>The phone connects to the clipboard socket it is told of (at 127.0.0.1: the listener takes any address).</summary>
        private static async Task<TcpClient> ConnectClipboardSocket(Phone phone, Callbacks callbacks, string address)
        {
            var server = phone.WaitFor("RecvSocketServerOpenedCommand").Message.Body.SocketServerInfo;
            Assert.Equal(address, server.Address);
            Assert.Equal("CLIPBOARD", server.Type);
            var socket = new TcpClient();
            await socket.ConnectAsync("127.0.0.1", server.Port);
            Assert.True(callbacks.WaitFor("OnClipboardStatusChanged", p => (int)p[0] == (int)ClipboardStatus.Connected) != null, "the store app heard the clipboard connected");
            Assert.True(callbacks.WaitFor("OnClipboardChangedEventRequested", p => IsRequest(p, ClipboardEventRequestType.Register)) != null, "the store app was asked to watch the clipboard");
            return socket;
        }

        private static Task StopClipboard(PhoneSession session, Callbacks callbacks)
        {
            session.StoreApp.Call("StopClipboard");
            return Stopped(session.StoreApp, session.Phone, callbacks, ClipboardStatus.Closed);
        }

        /// <summary>The phone is asked to stop syncing, the store app hears the status, and the clipboard is off.</summary>
        private static async Task Stopped(StoreApp storeApp, Phone phone, Callbacks callbacks, ClipboardStatus status)
        {
            var stop = phone.WaitFor("RecvClipdataSyncCommand");
            Assert.False(stop.Message.Body.Clipboard.IsSync);
            Assert.True(callbacks.WaitFor("OnClipboardStatusChanged", p => (int)p[0] == (int)status) != null, "the store app heard the clipboard " + status);
            Assert.True(await PhoneSession.Until(() => !storeApp.Call<bool>("IsClipboardOn")));
            Assert.True(await PhoneSession.Until(() => storeApp.Call<int>("GetClipboardStatus") == (int)ClipboardStatus.None));
        }

        [Fact]
        public async Task Clipboard_StartedByTheStoreApp_PhoneTextReachesTheStoreAppToWrite_StopEndsTheSync()
        {
            // As MainWindow.Initialize registers the desktop clipboard watcher.
            IxvaLor.Clipboard.ClipboardManagerDesktop.RegisterClipboardChangedEventRequested();
            using (var log = new LogTail())
            using (var session = await PhoneSession.StartAsync(overTcp: true))
            {
                var storeApp = session.StoreApp;
                var callbacks = new Callbacks(storeApp);
                using (await StartClipboard(session, callbacks))
                {
                    Assert.True(storeApp.Call<bool>("IsClipboardOn"));
                    Assert.True(await PhoneSession.Until(() => storeApp.Call<int>("GetClipboardStatus") == (int)ClipboardStatus.Connected));
                    // The watcher asked to watch the Windows clipboard reaches the clipboard sequence number of user32, and stops there.
                    Assert.True(await log.WaitForLine(5000, "[ClipboardManagerDesktop][WatchClipboard]", "GetClipboardSequenceNumber") != null, "the desktop watcher reached the clipboard sequence number");

                    var beforeText = new LogTail();
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.Text, "copied on the phone") });
                    var received = callbacks.WaitFor("OnClipboardChangedEventRequested", p => IsRequest(p, ClipboardEventRequestType.Deregister) && Data(p).clipboardString != null);
                    Assert.True(received != null, "the phone's text reached the store app");
                    Assert.Equal((int)ClipboardType.Text, Data(received).Type);
                    Assert.Equal("copied on the phone", Data(received).clipboardString);
                    // The desktop watcher stops watching while the store app writes.
                    Assert.True(await beforeText.WaitForLine(5000, "[ClipboardManagerDesktop]", "EventRequestType : Deregister") != null, "the desktop watcher was asked to stop");

                    // The store app writes what the phone sent: the text goes to the WPF clipboard, where it ends here.
                    storeApp.Call("SetClipboard", (string)received[0]);
                    Assert.True(await log.WaitForLine(5000, "[ClipboardManager.2][SetClipboardData]", "PresentationCore") != null, "the write reached the WPF clipboard");

                    // The store app asks for the PC's clipboard to be sent: it is read from the WPF clipboard, where it
                    // ends here; the clipboard's queue goes on (the stop below runs through it).
                    storeApp.Call("SendClipboard");
                    await StopClipboard(session, callbacks);
                }
            }
        }

        /// <summary>
        /// An image is announced by the clipboard sync command with its name and size, then comes encrypted over the
        /// clipboard socket in chunks of at most 512000 bytes: it is kept under its bare name in the clipboard folder
        /// of the app's data, and handed to the store app to write.
        /// </summary>
        [Fact]
        public async Task PhoneImage_ComesOverTheClipboardSocket_IsKeptDecryptedInTheClipboardFolder_AndHandedToTheStoreApp()
        {
            using (var session = await PhoneSession.StartAsync(overTcp: true))
            {
                var callbacks = new Callbacks(session.StoreApp);
                // The clipboard folder of the app's data, which the store app keeps.
                var folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "clipboard");
                Directory.CreateDirectory(folder);
                var name = "image-" + System.Guid.NewGuid().ToString("N") + ".png";
                File.Delete(Path.Combine(folder, name));
                var image = Enumerable.Range(0, 700001).Select(i => (byte)(i * 7)).ToArray();

                using (var socket = await StartClipboard(session, callbacks))
                {
                    var files = new List<FileDataContract> { new FileDataContract { FileName = "../elsewhere/" + name, FileSize = image.Length } };
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.Image, null, files) });
                    var encrypted = SessionKeyManager.Create().EncryptData(image);
                    await socket.GetStream().WriteAsync(encrypted, 0, encrypted.Length);

                    var received = callbacks.WaitFor("OnClipboardChangedEventRequested", p => IsRequest(p, ClipboardEventRequestType.Deregister) && Data(p).fileList != null);
                    Assert.True(received != null, "the phone's image reached the store app");
                    Assert.Equal((int)ClipboardType.Image, Data(received).Type);
                    Assert.Equal(name, Assert.Single(Data(received).fileList).FileName);
                    Assert.Equal(image, File.ReadAllBytes(Path.Combine(folder, name)));

                    await StopClipboard(session, callbacks);
                }
            }
        }

        /// <summary>
        /// What the phone syncs goes by its type: text and HTML with no files reach the store app at once, empty text
        /// and an image with no files are dropped.
        /// </summary>
        [Fact]
        public async Task PhoneClipData_ByType_EmptyTextAndImageWithoutFiles_AreDropped()
        {
            using (var session = await PhoneSession.StartAsync(overTcp: true))
            {
                var callbacks = new Callbacks(session.StoreApp);
                using (await StartClipboard(session, callbacks))
                {
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.Text, "") });
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.Image, null) });
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.HTML, "<b>bold</b>") });
                    session.Phone.Send("RecvClipdataSyncCommand", new FlowMessageBody { Clipboard = new ClipboardSyncDataContract((int)ClipboardType.Text, "last") });

                    Assert.True(callbacks.WaitFor("OnClipboardChangedEventRequested", p => Data(p).clipboardString == "last") != null, "the last text reached the store app");
                    await Task.Delay(300);
                    // What the phone sent has a type; a request to stop watching alone has none.
                    var data = callbacks.All("OnClipboardChangedEventRequested").Select(Data)
                        .Where(d => d.EventRequestType == (int)ClipboardEventRequestType.Deregister && d.Type != (int)ClipboardType.ForSync).ToList();
                    Assert.Equal(new[] { (int)ClipboardType.HTML, (int)ClipboardType.Text }, data.Select(d => d.Type).OrderByDescending(t => t));
                    Assert.Equal("<b>bold</b>", data.Single(d => d.Type == (int)ClipboardType.HTML).clipboardString);

                    await StopClipboard(session, callbacks);
                }
            }
        }

        /// <summary>
        /// Over a Wi-Fi Direct session the clipboard waits for the Wi-Fi Direct link: its socket is opened on the
        /// link's own address once the store app has connected it, and the link's loss stops the clipboard.
        /// </summary>
        [Fact]
        public async Task ClipboardOverWiFiDirect_OpensItsSocketOnTheLink_AndStopsWhenTheLinkIsLost()
        {
            using (var session = await WiFiDirectSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                var callbacks = new Callbacks(storeApp);
                var id = WiFiDirectTests.AddPhoneDevice("a2:b3:c4:d5:e6:20");
                try
                {
                    storeApp.Call("StartClipboard");
                    Assert.True(session.Phone.WaitFor("RecvClipdataSyncCommand").Message.Body.Clipboard.IsSync);
                    Assert.Null(session.Phone.WaitFor("RecvSocketServerOpenedCommand", 1000));
                    Assert.True(storeApp.Call<bool>("IsClipboardOn"));

                    WiFiDirectTests.Connect(storeApp, callbacks, id);
                    using (await ConnectClipboardSocket(session.Phone, callbacks, WiFiDirectTests.LocalAddress))
                    {
                        WiFiDirectDevice.Disconnect(id);
                        await Stopped(storeApp, session.Phone, callbacks, ClipboardStatus.Failed);
                    }
                }
                finally
                {
                    WiFiDirectTests.Disconnect(storeApp, id);
                }
            }
        }
    }
}
