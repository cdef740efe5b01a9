using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Xunit;

namespace Quavilor.Tests.Notification
{
    /// <summary>The phone's frames as the session reads them: pieces, several at once, bad ones, another key, an unknown command.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Waits at most 3000 for a notification with these ticks, so a check expecting none ends
        /// with false.
        /// </summary>
        private static Task<bool> IsStored(long ticks) => PhoneSession.UntilAsync(async () =>
            (await NotificationDataManager.Instance.GetNotificationDataList(true)).Any(n => n.Ticks == ticks), 3000);

        /// <summary>
        /// Builds the bytes the phone would write for one message without sending them, so a test
        /// can split or join frames itself.
        /// </summary>
        private static byte[] Frame(PhoneSession session, FlowMessage message) => session.Phone.Frame(FlowMessage.ToJsonString(message));

        [Fact]
        public async Task Frames_ArrivingInPiecesOrTogether_AreEachReadWhole()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                var first = Frame(session, PhoneCommands.Notification("0|p|1|null|thread-a", "flow-a", "in pieces", ticks));
                // Header split inside the length field, then the rest of the body in two parts.
                foreach (var piece in new[] { first.Take(3), first.Skip(3).Take(9), first.Skip(12).Take(20), first.Skip(32) })
                {
                    session.Phone.SendRaw(piece.ToArray());
                    // The pause lets each piece arrive as its own read instead of joining the next
                    // one.
                    await Task.Delay(50);
                }
                Assert.True(await IsStored(ticks));

                // ticks + 1 and ticks + 2 keep each lookup pointing at one message.
                var second = Frame(session, PhoneCommands.Notification("0|p|1|null|thread-b", "flow-b", "together 1", ticks + 1));
                var third = Frame(session, PhoneCommands.Notification("0|p|1|null|thread-c", "flow-c", "together 2", ticks + 2));
                // Two whole frames go in one write, and both must be read, not only the first.
                session.Phone.SendRaw(second.Concat(third).ToArray());
                Assert.True(await IsStored(ticks + 1));
                Assert.True(await IsStored(ticks + 2));
            }
        }

        [Fact]
        public async Task BadFrame_IsDropped_AndTheNextFrameIsRead()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                // A whole frame whose body is no command (not the session key's JSON).
                session.Phone.SendRaw(new byte[] { 0, 0, 0, 14, 0, 1, 0, 0, 0, 4, 1, 2, 3, 4 });
                long ticks = DateTime.Now.Ticks;
                session.Phone.Send(PhoneCommands.Notification("0|p|1|null|thread-x", "flow-x", "after the bad frame", ticks));
                Assert.True(await IsStored(ticks));
                // The bad frame does not close the connection.
                Assert.True(session.Phone.IsConnected);
            }
        }

        [Fact]
        public async Task Commands_AreEncryptedWithTheSessionKey_APhoneWithAnotherKeyIsNotUnderstood()
        {
            var key = Phone.NewSessionKey();
            using (var phone = Phone.ListenOverBluetooth(key))
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                // The PC's settings hold another session key than the phone's.
                Phone.Authenticate(phone.Device.RemoteAddress, Phone.NewSessionKey());
                try
                {
                    storeApp.Call("StartService");
                    Assert.True(phone.WaitForConnection());
                    // A handshake from a phone holding the other key gets no session infos update
                    // within 1500.
                    phone.Send(new FlowMessage { Cmd = "RecvHandshakeCommand", Body = new FlowMessageBody() });
                    Assert.Null(storeApp.WaitForCallback("NotificationSessionInfosUpdated", 1500));

                    storeApp.Call("Reply", "com.example.messaging", "key", "hello", "+1", "m-1", "group", "tag");
                    // The reply still goes out. The phone cannot read it with its own key, so the
                    // command it reads back is null.
                    var sent = phone.Next();
                    Assert.NotNull(sent);
                    Assert.Null(sent.Cmd);
                }
                finally
                {
                    // Stopping and waiting until the session ends keeps it from reaching the next
                    // test.
                    storeApp.Call("StopService");
                    await PhoneSession.Until(() => !FlowSessionManager.Instance.IsNotificationSessionStarted());
                }
            }
        }

        /// <summary>
        /// Command names are matched by case: a lower-case first letter is refused like a made-up
        /// name.
        /// </summary>
        [Theory]
        [InlineData("NoSuchCommand")]
        [InlineData("recvDeviceNotificationEventCommand")]
        public async Task UnknownCommand_IsRefused(string cmd)
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                var message = PhoneCommands.Notification("0|p|1|null|thread-u", "flow-u", "unknown", ticks);
                message.Cmd = cmd;
                session.Phone.Send(message);
                // A refused command gives no callback within 1000 and no stored row.
                Assert.Null(session.StoreApp.WaitForCallback("NotificationDataUpdated", 1000));
                Assert.False(await IsStored(ticks));
            }
        }
    }
}
