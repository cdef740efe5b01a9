using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Connection.Udp;
using Windows.Security.Authentication.Identity.Provider;
using Xunit;

namespace Quavilor.Tests.Authentication
{
    /// <summary>
    /// Authentication of the PC with a registered phone (MultiAuthenticationManager, AuthenticationManager), the
    /// phone played over the RFCOMM stand-in's loopback port.
    /// </summary>
    public class AuthenticationTests : AuthenticationTestBase
    {
        public AuthenticationTests()
        {
            // The device is cleared so that what the assertions read was stored by this test; the
            // base class restores the saved value.
            AuthenticationLocalSettings.AuthenticatedDevice = null;
        }

        [Fact]
        public async Task InAppAuthentication_OverRfcomm_StoresTheAuthenticatedDeviceWithTheSessionKeyOfBothSides()
        {
            var phone = NewPhone();
            await RegisterAsync(phone);
            // Registration ran over Wi-Fi, so the pairing and the Bluetooth connection type are
            // set only now, for authentication over RFCOMM.
            PairOverBluetooth(phone);

            MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.InApp);
            await phone.AcceptAsync();
            await phone.AnswerAuthenticationAsync();

            var completed = Next(Completions);
            Assert.Equal(CompanionDeviceErrorCode.Success, completed.ErrorCode);
            Assert.Equal(phone.DeviceId, completed.Device.DeviceId);
            var authenticated = AuthenticationLocalSettings.AuthenticatedDevice;
            Assert.Equal(phone.DeviceId, authenticated.DeviceId);
            // The stored address uses "X", with no padding; it matches "X12" here only because
            // this address already has 12 digits.
            Assert.Equal(phone.BluetoothAddress.ToString("X"), authenticated.RemoteAddress);
            Assert.Equal(phone.SessionKey, authenticated.SessionKey);
            // After success the PC closes the link itself.
            Assert.True(await phone.IsClosedByPcAsync(3000));
        }

        /// <summary>
        /// Over Wi-Fi the PC finds the phone by the phone's answer to its UDP watcher (the code's port 45920) and
        /// connects to the authentication port in the answer, at the address the answer came from.
        /// </summary>
        [Fact]
        public async Task InAppAuthentication_OverWiFi_ConnectsToThePortOfThePhonesUdpAnswer()
        {
            var phone = NewPhone();
            await RegisterAsync(phone);
            // The connection type is a saved setting, so it is set here rather than taken from
            // what was stored before.
            ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.WiFi;

            MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.InApp);
            // The accept is started first, so the PC's connection is caught as soon as the watcher
            // acts on an answer.
            var accept = phone.AcceptAsync();
            // The answer names the phone and this PC, and carries the phone's listener port, which
            // the PC connects to.
            var answer = new UdpAdvertisingMessage(phone.DeviceId, AuthenticationManager.GetLocalDeviceId(), phone.Name) { PortNumber = phone.Port }.ToEncryptedBytes();
            using (var udp = new UdpClient())
            {
                // The PC's watcher binds its port on its own time: the phone answers until the PC connects.
                while (!accept.IsCompleted)
                {
                    udp.Send(answer, answer.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 45920));
                    await Task.Delay(200);
                }
            }
            await accept;
            await phone.AnswerAuthenticationAsync();

            Assert.Equal(CompanionDeviceErrorCode.Success, Next(Completions).ErrorCode);
            Assert.Equal(phone.SessionKey, AuthenticationLocalSettings.AuthenticatedDevice.SessionKey);
        }

        [Fact]
        public async Task UnlockAuthentication_OfACompanionDevice_IsFinishedByTheFramework()
        {
            var phone = NewPhone();
            await RegisterAsync(phone, forUnlock: true);
            PairOverBluetooth(phone);
            // The stage is process-wide, so the finally block resets it even when an assertion
            // fails.
            SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.CollectingCredential);
            try
            {
                MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.Unlock);
                await phone.AcceptAsync();
                var request = await phone.ReadAuthenticationRequestAsync();
                Assert.True(request.IsForUnlock);
                await phone.AnswerAuthenticationAsync(request);

                Assert.Equal(CompanionDeviceErrorCode.Success, Next(Completions).ErrorCode);
                Assert.Equal(SecondaryAuthenticationFactorAuthenticationStage.CredentialAuthenticated,
                    (await SecondaryAuthenticationFactorAuthentication.GetAuthenticationStageInfoAsync()).Stage);
                Assert.Equal(phone.SessionKey, AuthenticationLocalSettings.AuthenticatedDevice.SessionKey);
            }
            finally
            {
                SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.NotStarted);
            }
        }

        /// <summary>Which registered devices each kind of authentication reaches: here one in-app phone.</summary>
        [Theory]
        [InlineData(AuthenticationKind.Register, true)]
        [InlineData(AuthenticationKind.SilentPhone, true)]
        [InlineData(AuthenticationKind.SilentBioemtrics, true)]
        [InlineData(AuthenticationKind.SilentWatch, false)]
        [InlineData(AuthenticationKind.Unlock, false)]
        public async Task EachKind_ReachesTheDevicesItSelects(AuthenticationKind kind, bool reachesInAppPhone)
        {
            var phone = NewPhone();
            await RegisterAsync(phone);
            PairOverBluetooth(phone);

            MultiAuthenticationManager.Instance.StartAuthentication(kind);

            if (reachesInAppPhone)
            {
                await phone.AcceptAsync();
                await phone.AnswerAuthenticationAsync();
                Assert.Equal(CompanionDeviceErrorCode.Success, Next(Completions).ErrorCode);
            }
            else
            {
                // If the PC makes no connection within 1 s, that kind did not select the in-app
                // phone.
                await Assert.ThrowsAsync<TimeoutException>(() => phone.AcceptAsync(1000));
            }
        }

        [Fact]
        public async Task FirstSuccess_StopsTheOtherDevicesAuthentication()
        {
            var first = NewPhone("11111111", 0x1A2B3C4D5E6F);
            var other = NewPhone("22222222", 0x2A2B3C4D5E6F);
            await RegisterAsync(first);
            await RegisterAsync(other);
            // The second call overwrites the RFCOMM variables, so both devices' authentications
            // reach the first phone's port; that is why it accepts two links.
            PairOverBluetooth(other);
            PairOverBluetooth(first);

            MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.InApp);
            var links = new[] { await first.AcceptAsync(), await first.AcceptAsync() };
            var requests = new CdfAuthenticationRequestBody[2];
            for (int i = 0; i < 2; i++)
            {
                first.Use(links[i]);
                requests[i] = await first.ReadAuthenticationRequestAsync();
            }
            // Each request names its device; only the one for this phone can be answered with its
            // keys.
            int mine = first.IsForThisPhone(requests[0]) ? 0 : 1;
            first.Use(links[mine]);
            await first.AnswerAuthenticationAsync(requests[mine]);

            var completed = Next(Completions);
            Assert.Equal(CompanionDeviceErrorCode.Success, completed.ErrorCode);
            Assert.Equal(first.DeviceId, completed.Device.DeviceId);
            first.Use(links[1 - mine]);
            Assert.True(await first.IsClosedByPcAsync(3000));
            // The other link is closed, and no second completion follows the first success.
            Assert.Equal(0, Completions.Count);
        }

        [Theory]
        [InlineData("WrongKey", CompanionDeviceErrorCode.HmacInvalid)]
        [InlineData("WrongSessionHmac", CompanionDeviceErrorCode.AuthenticationFailed)]
        [InlineData("Timeout", CompanionDeviceErrorCode.UserCanceled)]
        [InlineData("Deleted", CompanionDeviceErrorCode.DeviceDeleted)]
        [InlineData("HangUpAtOnce", CompanionDeviceErrorCode.BluetoothUnpaired)]
        [InlineData("HangUpLater", CompanionDeviceErrorCode.Disconnected)]
        [InlineData("NotPaired", CompanionDeviceErrorCode.BluetoothNotPaired)]
        public async Task PhoneThatFails_EndsInTheReportedFailure_AndNothingIsAuthenticated(string phoneFault, CompanionDeviceErrorCode expected)
        {
            var phone = NewPhone();
            await RegisterAsync(phone);
            // For NotPaired, the connection type is Bluetooth but no device is paired, so the PC
            // never connects.
            if (phoneFault != "NotPaired") PairOverBluetooth(phone);
            else ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;

            MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.InApp);
            if (phoneFault != "NotPaired")
            {
                await phone.AcceptAsync();
                switch (phoneFault)
                {
                    case "WrongKey":
                        // After ForgetKeys the phone signs its answer with keys the PC does not
                        // hold, so the HMAC check fails.
                        phone.ForgetKeys();
                        await phone.AnswerAuthenticationAsync();
                        break;
                    case "WrongSessionHmac":
                        await phone.AnswerAuthenticationAsync(wrongSessionHmac: true);
                        break;
                    case "Timeout":
                        await phone.AnswerAuthenticationAsync(CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_TIMEOUT);
                        break;
                    case "Deleted":
                        await phone.AnswerAuthenticationAsync(CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_DEVICE_DELETED);
                        break;
                    case "HangUpAtOnce":
                        // Hanging up at once, inside the one-second window, is reported as
                        // BluetoothUnpaired.
                        await phone.ReadAuthenticationRequestAsync();
                        phone.HangUp();
                        break;
                    case "HangUpLater":
                        // A Bluetooth link closed within a second of connecting counts as a pairing failure.
                        await phone.ReadAuthenticationRequestAsync();
                        // 1200 ms is past the one-second window, so the hang-up is reported as
                        // Disconnected.
                        await Task.Delay(1200);
                        phone.HangUp();
                        break;
                }
            }

            Assert.Equal(expected, Next(Completions).ErrorCode);
            // A failed authentication stores no device; the constructor cleared it beforehand.
            Assert.Null(AuthenticationLocalSettings.AuthenticatedDevice);
        }
    }
}
