using System.Linq;
using System.Threading.Tasks;
using Quavilor.Tests.Support;
using Windows.UI.Notifications;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class AlarmCallTests
    {
        /// <summary>
        /// A toast counts only when both its group and its tag are the given name.
        /// </summary>
        private static bool HasToast(string group) => ToastNotificationManager.History.GetHistory().Any(t => t.Group == group && t.Tag == group);

        [Fact]
        public async Task AlarmFromThePhone_ShowsItsToast_UntilThePhoneDismissesIt()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                session.Phone.Send(PhoneCommands.Alarm("Wake up", "Alert"));
                // The toast shows a little after the command arrives, so it is polled for.
                Assert.True(await PhoneSession.Until(() => HasToast("Alarm")));

                session.Phone.Send(PhoneCommands.Alarm("Wake up", "Dismiss"));
                // Dismiss from the phone removes the toast from history.
                Assert.True(await PhoneSession.Until(() => !HasToast("Alarm")));
            }
        }

        [Fact]
        public async Task CallFromThePhone_TellsTheStoreApp_AndShowsItsToast_UntilTheCallEnds()
        {
            using (var log = new LogTail())
            using (var session = await PhoneSession.StartAsync())
            {
                session.Phone.Send(PhoneCommands.Call("Bob", "+100200301", "RINGING"));
                var callback = session.StoreApp.WaitForCallback("OnIncomingCallStatusChanged");
                Assert.Equal("RINGING", StoreApp.Parameter(callback, 0));
                Assert.True(await PhoneSession.Until(() => HasToast("Incoming call")));
                // The toast's title is the program's string resource.
                Assert.NotNull(await log.WaitForLine(5000, "<text>Incoming call</text>"));

                session.Phone.Send(PhoneCommands.Call("Bob", "+100200301", "IDLE"));
                callback = session.StoreApp.WaitForCallback("OnIncomingCallStatusChanged");
                Assert.Equal("IDLE", StoreApp.Parameter(callback, 0));
                // IDLE ends the call and takes its toast away.
                Assert.True(await PhoneSession.Until(() => !HasToast("Incoming call")));
            }
        }
    }
}
