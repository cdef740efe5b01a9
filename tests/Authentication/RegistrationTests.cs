using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Windows.Security.Cryptography.DataProtection;
using Xunit;

namespace Quavilor.Tests.Authentication
{
    /// <summary>The store app's calls to register a phone (RegistrationManager); the phone played over loopback TCP.</summary>
    public class RegistrationTests : AuthenticationTestBase
    {
        /// <summary>
        /// Both transports must end with the same stored record. The auth key is kept only in its
        /// DataProtectionProvider-protected form, so the test unprotects it before comparing.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task InAppRegistration_PasskeyConfirmedBothSides_StoresThePhoneWithItsProtectedAuthKey(bool overBluetooth)
        {
            var phone = NewPhone();
            var received = await StartRegistrationAsync(phone, overBluetooth: overBluetooth);
            Assert.Equal(CompanionDeviceErrorCode.Success, received.ErrorCode);
            Assert.Equal(phone.Passkey, received.Passkey);

            // The PC confirms first and the phone answers second. The Confirmations event is read
            // only after both sides have agreed.
            await RegistrationManager.Instance.SendPasskeyConfirm(true);
            await phone.AnswerPinConfirmationAsync(true);
            Assert.Equal(ConfirmPinResultType.OK, phone.PcPinConfirmation);
            Assert.Equal(CompanionDeviceErrorCode.Success, Next(Confirmations).ErrorCode);

            // In-app registration stores the phone in
            // AuthenticationLocalSettings.AppCompanionDevices, which is the store
            // HasRegisteredDevice reports on.
            Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.StartRegisteringInAppDevice());
            Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.FinishRegisteringInAppDevice());

            var stored = AuthenticationLocalSettings.AppCompanionDevices.Single();
            Assert.Equal(phone.DeviceId, stored.DeviceId);
            Assert.Equal(phone.Name, stored.DeviceFriendlyName);
            Assert.Equal(phone.BluetoothAddress, stored.Configuration.BluetoothAddress);
            var authKey = await new DataProtectionProvider().UnprotectAsync(stored.Configuration.AuthKey.AsBuffer());
            Assert.Equal(phone.AuthKey, authKey.ToArray());
            Assert.True(RegistrationManager.HasRegisteredDevice());
        }

        [Fact]
        public async Task CompanionDeviceRegistration_RegistersThePhoneWithTheFrameworkOnly()
        {
            var phone = NewPhone();
            // forUnlock takes the framework path. Its device is found through FindCompanionDevices
            // with the User scope, not in the app's own list.
            Assert.Equal(CompanionDeviceErrorCode.Success, (await StartRegistrationAsync(phone, forUnlock: true)).ErrorCode);
            await ConfirmPasskeyAsync(phone);

            Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.StartRegisteringCdfDevice());
            Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.FinishRegisteringCdfDevice());

            var registered = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.User)).Single();
            Assert.Equal(phone.DeviceId, registered.DeviceId);
            // A false IsAppAuthentication marks a device registered for unlock rather than in-app.
            Assert.False(registered.Configuration.IsAppAuthentication);
            var authKey = await new DataProtectionProvider().UnprotectAsync(registered.Configuration.AuthKey.AsBuffer());
            Assert.Equal(phone.AuthKey, authKey.ToArray());
            // The framework registration leaves the app's own store empty.
            Assert.False(RegistrationManager.HasRegisteredDevice());
        }

        /// <summary>A wrong challenge HMAC from the phone, or its refusal, gives no passkey and ends the registration.</summary>
        [Theory]
        [InlineData(true, StatusCode.Success, CompanionDeviceErrorCode.ChallengeDataVerificationFailed)]
        [InlineData(false, StatusCode.MaximumDeviceRegistered, CompanionDeviceErrorCode.MaximumDeviceRegistered)]
        [InlineData(false, StatusCode.DeviceNotSecured, CompanionDeviceErrorCode.DeviceNotSecured)]
        public async Task WrongChallengeHmacOrPhoneRefusal_GivesNoPasskey_AndClosesTheConnection(bool wrongChallenge, StatusCode phoneStatus, CompanionDeviceErrorCode expected)
        {
            var phone = NewPhone();
            var received = await StartRegistrationAsync(phone, wrongChallenge: wrongChallenge, phoneStatus: phoneStatus);

            Assert.Equal(expected, received.ErrorCode);
            // A failed start reports an empty passkey, not null.
            Assert.Equal(string.Empty, received.Passkey);
            // The PC must close the connection itself within the wait.
            Assert.True(await phone.IsClosedByPcAsync(3000));
        }

        [Fact]
        public void BluetoothRegistration_WithAnUnpairedPhone_ReportsNotPairedToThePasskeyEvent()
        {
            // StartRegistration is not awaited here. Its result for a phone that is not paired
            // arrives through the passkey event.
            RegistrationManager.Instance.StartRegistration("A1B2C3D4", "A4C3F0E1B2D5", ValnoRiaConnectionType.Bluetooth, false, false);

            var received = Next(Passkeys);
            Assert.Equal(CompanionDeviceErrorCode.BluetoothNotPaired, received.ErrorCode);
        }

        [Fact]
        public async Task RefusedPasskey_IsSentAsUserCanceled_AndThePhoneRefusalEndsTheRegistration()
        {
            var phone = NewPhone();
            await StartRegistrationAsync(phone);

            await RegistrationManager.Instance.SendPasskeyConfirm(false);
            await phone.AnswerPinConfirmationAsync(false);

            // A refusal on the PC reaches the phone as the USERCANCELED code.
            Assert.Equal(ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_USERCANCELED, phone.PcPinConfirmation);
            Assert.Equal(CompanionDeviceErrorCode.PinConfirmationCanceled, Next(Confirmations).ErrorCode);
            Assert.True(await phone.IsClosedByPcAsync(3000));
        }

        [Fact]
        public async Task RegisteredDevices_AreRenamedFoundAndDeregisteredFromTheirOwnStore()
        {
            var inAppPhone = NewPhone("11111111", 0x1A2B3C4D5E6F);
            var unlockPhone = NewPhone("22222222", 0x2A2B3C4D5E6F);
            await RegisterAsync(inAppPhone);
            await RegisterAsync(unlockPhone, forUnlock: true);

            // With no scope the lookup returns one device of the two registered, the in-app phone,
            // so Single holds.
            var renamed = RegistrationManager.FindCompanionDevices().Single();
            renamed.DeviceFriendlyName = "Renamed";
            RegistrationManager.UpdateCompanionDeviceName(renamed);
            var all = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
            // Framework devices come before the app's own, so index 1 is the renamed in-app phone.
            Assert.Equal(new[] { "22222222", "11111111" }, all.Select(d => d.DeviceId));
            Assert.Equal("Renamed", all[1].DeviceFriendlyName);

            // Each device is removed from its own store. DeregisterDevice handles the in-app one
            // and UnregisterDeviceAsync the framework one.
            RegistrationManager.DeregisterDevice(all[1]);
            Assert.False(RegistrationManager.HasRegisteredDevice());
            Assert.Single(await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp));

            await RegistrationManager.UnregisterDeviceAsync(all[0]);
            Assert.Empty(await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp));
        }
    }
}
