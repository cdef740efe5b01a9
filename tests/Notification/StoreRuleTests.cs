using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.UI.Notifications;
using Xunit;

namespace Quavilor.Tests.Notification
{
    /// <summary>The store's rules for what the phone sends: duplicates, stale and replaced threads, removal by the phone.</summary>
    public class StoreRuleTests
    {
        /// <summary>
        /// All notifications of one group, from the list read with true.
        /// </summary>
        private static async Task<List<NotificationData>> Thread(string group)
        {
            return (await NotificationDataManager.Instance.GetNotificationDataList(true)).Where(n => n.Group == group).ToList();
        }

        [Fact]
        public async Task Duplicate_AndOlderThanTheThread_AreNotStoredAgain()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                var message = PhoneCommands.Notification("0|p|1|null|thread-dup", "flow-dup", "once", ticks);
                session.Phone.Send(message);
                Assert.NotNull(session.StoreApp.WaitForCallback("NotificationDataUpdated"));

                // The same message again, and an older one for the same thread. Neither is stored,
                // so no callback comes within 1000.
                session.Phone.Send(message);
                session.Phone.Send(PhoneCommands.Notification("0|p|1|null|thread-dup", "flow-dup", "older", ticks - 1));
                Assert.Null(session.StoreApp.WaitForCallback("NotificationDataUpdated", 1000));
                Assert.Equal("once", Assert.Single(await Thread("thread-dup")).Content);
            }
        }

        [Fact]
        public async Task NotChatNotification_ReplacesItsThread_ChatKeepsHistory()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                var first = PhoneCommands.Notification("0|p|1|null|thread-app", "flow-app", "first", ticks);
                var second = PhoneCommands.Notification("0|p|1|null|thread-app", "flow-app", "second", ticks + 1);
                // For a notification that is not chat, a later one replaces the thread's row; a
                // chat thread keeps every message.
                first.Body.Notification.IsChat = second.Body.Notification.IsChat = false;
                session.Phone.Send(first);
                // The first row must exist before the second is sent, or there is nothing to
                // replace.
                Assert.True(await PhoneSession.UntilAsync(async () => (await Thread("thread-app")).Count == 1));
                session.Phone.Send(second);
                // The thread must hold exactly one row, and that row carries the second text.
                Assert.True(await PhoneSession.UntilAsync(async () => (await Thread("thread-app")).SingleOrDefault()?.Content == "second"));

                session.Phone.Send(PhoneCommands.Notification("0|p|1|null|thread-chat", "flow-chat", "one", ticks));
                session.Phone.Send(PhoneCommands.Notification("0|p|1|null|thread-chat", "flow-chat", "two", ticks + 1));
                Assert.True(await PhoneSession.UntilAsync(async () => (await Thread("thread-chat")).Count == 2));
            }
        }

        [Fact]
        public async Task RemovedOnThePhone_MarksItsThread_AndTakesItsToast()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                long ticks = DateTime.Now.Ticks;
                session.Phone.Send(PhoneCommands.Notification("0|p|1|null|thread-rm", "flow-rm", "removed later", ticks));
                Assert.NotNull(session.StoreApp.WaitForCallback("NotificationDataUpdated"));
                var stored = Assert.Single(await Thread("thread-rm"));
                // The toast must exist before the removal, so that its disappearance is the
                // removal's doing.
                Assert.True(await PhoneSession.Until(() => ToastNotificationManager.History.GetHistory().Any(t => t.Tag == stored.Tag && t.Group == stored.Group)));

                // Removal matches by the ticks the notification came with. The row stays and is
                // marked IsRemovedFromPhone.
                session.Phone.Send(PhoneCommands.RemoveNotification(ticks));
                Assert.True(await PhoneSession.UntilAsync(async () => (await Thread("thread-rm")).Single().IsRemovedFromPhone));
                Assert.True(await PhoneSession.Until(() => !ToastNotificationManager.History.GetHistory().Any(t => t.Tag == stored.Tag && t.Group == stored.Group)));
            }
        }
    }
}
