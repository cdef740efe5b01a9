using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Windows.Security.Authentication.Identity.Provider;
using Xunit;
using CDS = CompanionDeviceService.CompanionDeviceService;

namespace Quavilor.Tests.Companion
{
    public class SilentAuthenticationTests
    {
        /// <summary>
        /// The PC is locked with a registered phone; the phone connects to the listener that the lock started, is
        /// asked to authenticate, and answers with the HMACs of the given device key. The store app's callback is
        /// returned.
        /// </summary>
        private static async Task<JObject> AuthenticateWhileLocked(Func<Phone, byte[]> deviceKey)
        {
            var connectionType = ValnoRiaSettings.ValnoRiaConnectionType;
            int port = CompanionSetup.UseRfcommPort();
            var phone = await CompanionSetup.RegisterPhoneAsync(port);
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Cdf;
                CDS.Instance.StartService();
                try
                {
                    CompanionSetup.SwitchSession(SessionSwitchReason.SessionLock);
                    SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.WaitingForUserConfirmation);

                    using (var client = await Phone.ConnectAsync(port))
                    {
                        phone.AnswerAuthentication(client.GetStream(), deviceKey(phone));
                        var callback = storeApp.WaitForCallback("OnSilentAuthenticationCompleted");
                        Assert.NotNull(callback);
                        return JObject.Parse((string)StoreApp.Parameter(callback, 0));
                    }
                }
                finally
                {
                    CompanionSetup.SwitchSession(SessionSwitchReason.SessionUnlock);
                    CDS.Instance.StopService();
                    SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.NotStarted);
                    ValnoRiaSettings.ValnoRiaConnectionType = connectionType;
                    await CompanionSetup.ForgetPhoneAsync();
                }
            }
        }

        [Fact]
        public async Task PhoneAuthenticatesThroughTheLockListener_StoreAppGetsSuccess()
        {
            var result = await AuthenticateWhileLocked(phone => phone.DeviceKey);

            Assert.Equal((int)CompanionDeviceErrorCode.Success, (int)result["ErrorCode"]);
            Assert.Equal(Phone.DeviceId, (string)result["Device"]["DeviceId"]);
        }

        [Fact]
        public async Task PhoneAnswersWithAWrongKey_StoreAppGetsAuthenticationFailed()
        {
            var result = await AuthenticateWhileLocked(phone => new byte[32]);

            Assert.Equal((int)CompanionDeviceErrorCode.AuthenticationFailed, (int)result["ErrorCode"]);
            Assert.Null(AuthenticationLocalSettings.AuthenticatedDevice);
        }
    }
}
