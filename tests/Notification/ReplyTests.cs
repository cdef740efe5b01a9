using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class ReplyTests
    {
        /// <summary>
        /// Same polling lookup as in NotificationTests; it returns null if nothing matches in time.
        /// </summary>
        private static async Task<NotificationData> Stored(Func<NotificationData, bool> match)
        {
            NotificationData found = null;
            await PhoneSession.UntilAsync(async () =>
                (found = (await NotificationDataManager.Instance.GetNotificationDataList(true)).FirstOrDefault(match)) != null);
            return found;
        }

        [Fact]
        public async Task Reply_GoesToThePhoneWithItsFlowKey_ReplyFailedMarksIt_ResendSendsItAgain()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|thread-q", "flow-q", "question?", ticks));
                var received = await Stored(n => n.Ticks == ticks);

                // The reply goes to the phone with the notification's flow key, which Reply does
                // not take as an argument.
                session.StoreApp.Call("Reply", received.PackageName, received.Key, "yes\r\nsure", received.PhoneNumber, received.MsgId, received.Group, received.Tag);
                var reply = session.Phone.WaitFor("RecvReplyCommand");
                Assert.Equal("flow-q", reply.Message.Body.Notification.FlowKey);
                // The phone gets "\r\n" as "\n\n", while the stored copy keeps "\r\n".
                Assert.Equal("yes\n\nsure", reply.Message.Body.Notification.Text);
                // The PC side picks the reply's ticks. They identify the stored own message
                // (IsMine) and, later, the ReplyFailed.
                long replyTicks = reply.Message.Body.Notification.Ticks;
                var mine = await Stored(n => n.IsMine && n.Ticks == replyTicks);
                Assert.Equal(received.Group, mine.Group);
                Assert.Equal("yes\r\nsure", mine.Content);

                session.Phone.Send(PhoneCommands.ReplyFailed("flow-q", replyTicks));
                Assert.NotNull(await Stored(n => n.UniqueID == mine.UniqueID && n.IsReplyFailed));

                // ResendReply finds the message by its old ticks and sends it with the new ones.
                // The stored message moves to the new ticks and loses its failed mark.
                long newTicks = replyTicks + 1;
                session.StoreApp.Call("ResendReply", mine.Group, mine.Tag, replyTicks, newTicks);
                reply = session.Phone.WaitFor("RecvReplyCommand");
                Assert.Equal(newTicks, reply.Message.Body.Notification.Ticks);
                Assert.Equal("flow-q", reply.Message.Body.Notification.FlowKey);
                Assert.NotNull(await Stored(n => n.UniqueID == mine.UniqueID && !n.IsReplyFailed && n.Ticks == newTicks));
            }
        }
    }
}
