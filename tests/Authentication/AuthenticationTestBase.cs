using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Authentication.Protocol;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;

namespace Quavilor.Tests.Authentication
{
    /// <summary>
    /// What the registration and authentication tests share: the store app's registration calls, the phone's
    /// Bluetooth pairing in the stand-in, and putting back the settings and singletons they change.
    /// </summary>
    public abstract class AuthenticationTestBase : IDisposable
    {
        private const string RfcommPortVariable = "QUAVILOR_RFCOMM_PORT";
        private const string RfcommRemoteVariable = "QUAVILOR_RFCOMM_REMOTE";

        /// <summary>
        /// Field initializers run before the constructor and before the test body, so these capture
        /// the settings as they were before the test; Dispose puts each one back.
        /// </summary>
        private readonly int _savedPort = ValnoRiaSettings.AuthenticationPortNumber;
        private readonly ValnoRiaConnectionType _savedConnectionType = ValnoRiaSettings.ValnoRiaConnectionType;
        private readonly string _savedRfcommPort = Environment.GetEnvironmentVariable(RfcommPortVariable);
        private readonly string _savedRfcommRemote = Environment.GetEnvironmentVariable(RfcommRemoteVariable);
        private readonly AuthenticatedDeviceInfo _savedAuthenticatedDevice = AuthenticationLocalSettings.AuthenticatedDevice;
        private readonly string _savedLastConnectedDeviceId = AuthenticationLocalSettings.LastConnectedDeviceId;
        private readonly string _savedPhoneDeviceName = ValnoRiaSettings.PhoneDeviceName;
        private readonly List<string> _pairedDevices = new List<string>();
        private readonly List<IDisposable> _phones = new List<IDisposable>();

        /// <summary>
        /// These are blocking collections because the managers raise their events off the test
        /// thread; Next waits on them with a timeout.
        /// </summary>
        protected readonly BlockingCollection<PasskeyReceivedEventArgs> Passkeys = new BlockingCollection<PasskeyReceivedEventArgs>();
        protected readonly BlockingCollection<PasskeyConfirmedEventArgs> Confirmations = new BlockingCollection<PasskeyConfirmedEventArgs>();
        protected readonly BlockingCollection<AuthenticationCompletedEventArgs> Completions = new BlockingCollection<AuthenticationCompletedEventArgs>();

        protected AuthenticationTestBase()
        {
            // The managers are process-wide singletons, so these handlers must be removed in
            // Dispose, or the queues of earlier tests would keep receiving events.
            RegistrationManager.Instance.PasskeyReceived += OnPasskeyReceived;
            RegistrationManager.Instance.PasskeyConfirmed += OnPasskeyConfirmed;
            MultiAuthenticationManager.Instance.AuthenticationCompleted += OnAuthenticationCompleted;
        }

        private void OnPasskeyReceived(RegistrationManager sender, PasskeyReceivedEventArgs args) => Passkeys.Add(args);

        private void OnPasskeyConfirmed(RegistrationManager sender, PasskeyConfirmedEventArgs args) => Confirmations.Add(args);

        private void OnAuthenticationCompleted(AuthenticationManager sender, AuthenticationCompletedEventArgs args) => Completions.Add(args);

        /// <summary>
        /// Takes events in the order they were raised, and fails the test after 15 s by default
        /// rather than hanging.
        /// </summary>
        protected static T Next<T>(BlockingCollection<T> events, int milliseconds = 15000)
        {
            T item;
            Assert.True(events.TryTake(out item, milliseconds), "no " + typeof(T).Name + " in time");
            return item;
        }

        /// <summary>
        /// A test with two phones must pass a distinct device id and address to each.
        /// </summary>
        protected TestPhone NewPhone(string deviceId = "A1B2C3D4", ulong bluetoothAddress = 0xA4C3F0E1B2D5)
        {
            var phone = new TestPhone(deviceId, bluetoothAddress);
            _phones.Add(phone);
            return phone;
        }

        /// <summary>
        /// The store app starts the registration over the Wi-Fi TCP path (or Bluetooth RFCOMM); the phone answers with
        /// its key.
        /// </summary>
        protected async Task<PasskeyReceivedEventArgs> StartRegistrationAsync(TestPhone phone, bool forUnlock = false, bool wrongChallenge = false, bool overBluetooth = false,
            StatusCode phoneStatus = StatusCode.Success)
        {
            if (overBluetooth)
            {
                PairOverBluetooth(phone);
                // The address is given as 12 uppercase hex digits, zero-padded: 0xA4C3F0E1B2D5
                // gives "A4C3F0E1B2D5", and 0x1234 would give "000000001234".
                RegistrationManager.Instance.StartRegistration(phone.DeviceId, phone.BluetoothAddress.ToString("X12"), ValnoRiaConnectionType.Bluetooth, forUnlock, false);
            }
            else
            {
                // Over Wi-Fi the PC connects to the port in the settings, so that port is pointed
                // at the phone's loopback listener.
                ValnoRiaSettings.AuthenticationPortNumber = phone.Port;
                RegistrationManager.Instance.StartRegistration(phone.DeviceId, "127.0.0.1", ValnoRiaConnectionType.WiFi, forUnlock, false);
            }
            // StartRegistration is not awaited, so the phone must accept the PC's connection
            // before it can answer.
            await phone.AcceptAsync();
            await phone.AnswerRegistrationAsync(wrongChallenge, phoneStatus);
            return Next(Passkeys);
        }

        /// <summary>Both users confirm the passkey.</summary>
        protected async Task ConfirmPasskeyAsync(TestPhone phone)
        {
            await RegistrationManager.Instance.SendPasskeyConfirm(true);
            await phone.AnswerPinConfirmationAsync(true);
            Assert.Equal(CompanionDeviceErrorCode.Success, Next(Confirmations).ErrorCode);
        }

        /// <summary>The whole registration as the store app makes it: in-app, or with the companion-device framework.</summary>
        protected async Task RegisterAsync(TestPhone phone, bool forUnlock = false, bool overBluetooth = false)
        {
            Assert.Equal(CompanionDeviceErrorCode.Success, (await StartRegistrationAsync(phone, forUnlock, overBluetooth: overBluetooth)).ErrorCode);
            await ConfirmPasskeyAsync(phone);
            if (forUnlock)
            {
                Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.StartRegisteringCdfDevice());
                Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.FinishRegisteringCdfDevice());
            }
            else
            {
                Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.StartRegisteringInAppDevice());
                Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.FinishRegisteringInAppDevice());
            }
            // StopRegistration ends the session, so a test can call RegisterAsync again for a
            // second phone.
            RegistrationManager.Instance.StopRegistration();
        }

        /// <summary>
        /// The PC reaches the phone over Bluetooth: paired in the stand-in, its RFCOMM socket on the phone's port (where
        /// the PC's RFCOMM listener hears the phone connect in from its address).
        /// </summary>
        protected void PairOverBluetooth(TestPhone phone)
        {
            _pairedDevices.Add(BluetoothDevice.Add(phone.BluetoothAddress, phone.Name).Id);
            // Environment variables are process-wide, and each call overwrites them, so the last
            // phone paired is the one the RFCOMM listener hears from.
            Environment.SetEnvironmentVariable(RfcommPortVariable, phone.Port.ToString());
            Environment.SetEnvironmentVariable(RfcommRemoteVariable, phone.Mac);
            ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
        }

        public void Dispose()
        {
            // The handlers are removed before stopping, so any event raised while stopping is not
            // queued for this test.
            MultiAuthenticationManager.Instance.AuthenticationCompleted -= OnAuthenticationCompleted;
            MultiAuthenticationManager.Instance.StopAuthentication();
            RegistrationManager.Instance.PasskeyReceived -= OnPasskeyReceived;
            RegistrationManager.Instance.PasskeyConfirmed -= OnPasskeyConfirmed;
            RegistrationManager.Instance.StopRegistration();
            // The wait is bounded at 5 s, and its result is not checked.
            RegistrationManager.UnregisterDevicesAsync().Wait(5000);
            foreach (var id in _pairedDevices) DeviceInformation.Remove(id);
            foreach (var phone in _phones) phone.Dispose();
            // Setting a variable to null removes it, so a variable that was unset before the test
            // is unset again.
            Environment.SetEnvironmentVariable(RfcommPortVariable, _savedRfcommPort);
            Environment.SetEnvironmentVariable(RfcommRemoteVariable, _savedRfcommRemote);
            ValnoRiaSettings.ValnoRiaConnectionType = _savedConnectionType;
            ValnoRiaSettings.AuthenticationPortNumber = _savedPort;
            ValnoRiaSettings.PhoneDeviceName = _savedPhoneDeviceName;
            AuthenticationLocalSettings.AuthenticatedDevice = _savedAuthenticatedDevice;
            AuthenticationLocalSettings.LastConnectedDeviceId = _savedLastConnectedDeviceId;
        }
    }
}
