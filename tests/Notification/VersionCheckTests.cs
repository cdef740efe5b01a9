using System.Linq;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.System;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class VersionCheckTests
    {
        [Fact]
        public async Task Handshake_OfAPhoneOutOfRange_IsRefusedWithTheUpdateLaunch_InRangeSetsTheVersionTheStoreAppReads()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                // After the session's handshake, the phone's version reads as at least 11 but
                // below 12.
                Assert.True(storeApp.Call<bool>("IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion", 11));
                Assert.False(storeApp.Call<bool>("IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion", 12));

                // Launches are counted first, so only the launches of this test are checked.
                int launched = Launcher.LaunchedUris.Count;
                // Version 8 is refused with no answer within 1000, and the launch names the phone
                // side as the one to update.
                Assert.Null(session.Handshake(8, 1000));
                Assert.Equal("sec-uap-valnoria:NeedToUpdate?Target=PhoneValnoRia&PhoneVersion=8", Launcher.LaunchedUris.Skip(launched).Single().OriginalString);

                // Version 12 is refused with the PC side named. The refused handshake leaves the
                // stored version as it was.
                Assert.Null(session.Handshake(12, 1000));
                Assert.Equal("sec-uap-valnoria:NeedToUpdate?Target=PCValnoRia&PhoneVersion=12", Launcher.LaunchedUris.Skip(launched + 1).Single().OriginalString);
                Assert.True(storeApp.Call<bool>("IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion", 11));

                // Version 10 is accepted and replaces the version, so the check against 11 turns
                // false. Version 11 is accepted too.
                Assert.NotNull(session.Handshake(10));
                Assert.False(storeApp.Call<bool>("IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion", 11));
                Assert.NotNull(session.Handshake(11));
            }
        }
    }
}
