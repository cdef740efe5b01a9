using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Windows.Security.Authentication.Identity.Provider;
using Xunit;

namespace Quavilor.Tests.Companion
{
    public class SilentAuthenticationTests : CompanionSetup
    {
        /// <summary>
        /// The PC is locked with a registered phone; the phone connects to the listener that the lock started, is
        /// asked to authenticate, and answers with its HMACs (a wrong session HMAC when asked). The store app's
        /// callback is returned.
        /// </summary>
        private async Task<JObject> AuthenticateWhileLocked(bool wrongSessionHmac)
        {
            JObject result = null;
            await WithService(ValnoRiaConnectionType.Cdf, true, async (port, storeApp) =>
            {
                SwitchSession(SessionSwitchReason.SessionLock);
                SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.WaitingForUserConfirmation);

                await Phone.ConnectAsync(port);
                await Phone.AnswerAuthenticationAsync(wrongSessionHmac: wrongSessionHmac);
                var callback = storeApp.WaitForCallback("OnSilentAuthenticationCompleted");
                Assert.NotNull(callback);
                result = JObject.Parse((string)StoreApp.Parameter(callback, 0));
            });
            return result;
        }

        [Fact]
        public async Task PhoneAuthenticatesThroughTheLockListener_StoreAppGetsSuccess()
        {
            var result = await AuthenticateWhileLocked(false);

            Assert.Equal((int)CompanionDeviceErrorCode.Success, (int)result["ErrorCode"]);
            Assert.Equal(Phone.DeviceId, (string)result["Device"]["DeviceId"]);
        }

        [Fact]
        public async Task PhoneAnswersWithAWrongHmac_StoreAppGetsAuthenticationFailed()
        {
            var result = await AuthenticateWhileLocked(true);

            Assert.Equal((int)CompanionDeviceErrorCode.AuthenticationFailed, (int)result["ErrorCode"]);
            Assert.Null(AuthenticationLocalSettings.AuthenticatedDevice);
        }
    }
}
