/*
 * Registers a companion device with Windows secondary authentication. StartRegistration builds a
 * new device record and opens a Bluetooth, network, Wi-Fi or USB connection. The Connected
 * callback then sends an ECDH public key and challenge, and GetPasskeyFromResponse turns the reply
 * into a PIN. StartRegisteringCdfDevice asks the system to begin registering, and
 * FinishRegisteringCdfDevice completes it in the system store, while FinishRegisteringInAppDevice
 * keeps the device in app settings instead. The _registrationResult field carries the system
 * handle from the start step to the finish step, so both must run in that order on one instance.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Connection;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Connection.Bluetooth;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Security.Authentication.Identity.Provider;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;
using DataProtectionProvider = Windows.Security.Cryptography.DataProtection.DataProtectionProvider;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// This class provides related functions for registering CDF device.
    /// </summary>
    public partial class RegistrationManager : AuthenticationManager
    {
        #region Field

        /// <summary>
        /// Set by StartRegisteringCdfDevice and read by FinishRegisteringCdfDevice, which needs its
        /// Registration object. It is reset to null after a successful finish, so a second finish
        /// without a new start returns FinishRegistrationFailed.
        /// </summary>
        private SecondaryAuthenticationFactorRegistrationResult _registrationResult;

        #endregion
        #region Properties

        /// <summary>
        /// Gets Is SettingsApp or not.
        /// </summary>
        public bool IsForSettings { get; private set; }

        #endregion
        #region Method

        /// <summary>
        /// Sets a configuration for registration.
        /// </summary>
        /// <param name="deviceId">CDF device identifier</param>
        /// <param name="remoteAddress">Remote address For example, bluetooth MAC address string</param>
        /// <param name="connectionType">The ValnoRiaConnectionType.</param>
        /// <param name="isForUnlock">Is for Smart Unlock feature or not.</param>
        /// <param name="isForSettings">Is from Settings Application or not.</param>
        public void StartRegistration(string deviceId, string remoteAddress, ValnoRiaConnectionType connectionType, bool isForUnlock, bool isForSettings)
        {
            LogManager.Instance.Write($"deviceId : {deviceId}, remoteAddress : {remoteAddress}, connectionType : {connectionType}, isForUnlock : {isForUnlock}");
            this.IsForSettings = isForSettings;
            // The new configuration has no auth key yet, Confirm pass type and Phone device type,
            // and its sixth argument is the inverse of isForUnlock. Later steps fill AuthKey and
            // overwrite pass type, device type and Bluetooth address from the phone's response.
            ConfigData configDataData = new ConfigData(
                null,
                null,
                QuavilorPassType.Confirm,
                DeviceType.Phone,
                true,
                !isForUnlock,
                0,
                authenticationVersion.GetPCVersion());

            // Replaces any previous device record. The friendly name starts empty and changes only
            // if the response carries a device name.
            this.Device = new CompanionDeviceInfo(deviceId, string.Empty, configDataData);

            AuthenticationKind = AuthenticationKind.Register;
            ValnoRiaConnectionType = connectionType;

            // A new connection object is created on every call, before any of the connect paths
            // below use _authenticationConnection.
            _authenticationConnection = CreateAuthenticationConnection();

            // With an address, Bluetooth parses it as a hex number, so "0A1B2C3D4E5F" becomes
            // 0x0A1B2C3D4E5F, and a colon-separated form makes ulong.Parse throw FormatException.
            // Other types connect by host name. Without an address, only Wi-Fi and USB connect,
            // using the device id. Bluetooth with no address opens no connection here.
            if (!string.IsNullOrEmpty(remoteAddress))
            {
                if (connectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    ConnectBluetooth(ulong.Parse(remoteAddress, NumberStyles.HexNumber));
                }
                else
                {
                    HostName remoteHostName = new HostName(remoteAddress);
                    // Connects to the configured authentication port with PlainSocket protection
                    // level.
                    _authenticationConnection.Connect(remoteHostName, ValnoRiaSettings.AuthenticationPortNumber.ToString(), Windows.Networking.Sockets.SocketProtectionLevel.PlainSocket, true);
                }
            }
            else
            {
                if (ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
                {
                    ConnectWiFi(this.Device.DeviceId);
                }
                else if (ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    ConnectUsb(this.Device.DeviceId);
                }
            }
        }

        /// <summary>
        /// Sends a request packet to a companion device to get a passkey.
        /// </summary>
        public void SendRegistration()
        {
            LogManager.Instance.Write("In");
            // Every exception, including one from key generation, is only logged, so the caller
            // gets no error code and no response will arrive.
            try
            {
                RequestPacket requestPacket = null;

                // The key pair and challenge are kept in the shared EcdhHelper.Instance.
                // GetPasskeyFromResponse later uses that same instance to compute the secret and
                // check the returned challenge.
                EcdhHelper.Instance.CreateEcdhKeyPair();

                byte[] pubKeyData = EcdhHelper.Instance.GetPubKey();
                byte[] challengeData = EcdhHelper.Instance.CreateChallengeData();
                ManufacturerType manufacturerType = GetManufacturerType();
                // The trigger UUID is formatted with "D", the 36-character hyphenated form. The
                // fifth argument is the inverse of IsAppAuthentication, and the last is the
                // IsForSettings value stored by StartRegistration.
                IRequestBodyPacket requestBodyPacket = new CdfRegistrationRequestBody(pubKeyData, challengeData, RfcommPhoneTriggerUuid.ToString("D"), manufacturerType, !Device.Configuration.IsAppAuthentication, IsForSettings);

                // The body is wrapped with the Cdf tag and RegistrationRequest subtag, plus this
                // PC's id, Bluetooth address, name and protocol version, then serialized by
                // ToCommandBytes.
                requestPacket = new RequestPacket(TagType.Cdf, SubTagType.RegistrationRequest, "RegisterCDF", requestBodyPacket, LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName, authenticationVersion.GetPCVersion());

                SendPacket(requestPacket.ToCommandBytes());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Starts the registering CDF device to the system.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanionDeviceErrorCode> StartRegisteringCdfDevice()
        {
            // StartRegistrationFailed stays the result when the system returns a status that the
            // switch below does not list.
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.StartRegistrationFailed;
            LogManager.Instance.Write("In");

            // Both keys are derived before the system call. AuthKey then sits in
            // Device.Configuration, which FinishRegisteringCdfDevice serializes and
            // FinishRegisteringInAppDevice copies.
            EcdhHelper.Instance.CreateDeviceKeyAndAuthKeyForCDF();

            var deviceKey = EcdhHelper.Instance.GetDeviceKeyForCDF();
            this.Device.Configuration.AuthKey = EcdhHelper.Instance.GetAuthKeyForCDF();
            var capabilities = SecondaryAuthenticationFactorDeviceCapabilities.SecureStorage;

            try
            {
                // Passes the device id, friendly name, the literal "1" and both keys as buffers.
                // The outcome is read from the returned Status, or from the exception's HResult if
                // the call throws.
                _registrationResult = await SecondaryAuthenticationFactorRegistration.RequestStartRegisteringDeviceAsync(Device.DeviceId,
                    capabilities,
                    Device.DeviceFriendlyName,
                    "1",
                    deviceKey.AsBuffer(),
                    Device.Configuration.AuthKey.AsBuffer());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("RequestStartRegisteringDeviceAsync Exception : " + ex.Message);
                // HResult is cast to uint so it can match the unsigned hex constants. Two values
                // map to PIN error codes, and any other becomes StartRegistrationException. This
                // early return skips StopRegistration.
                switch ((uint)ex.HResult)
                {
                    case 0x80090027:
                        errorCode = CompanionDeviceErrorCode.PinInvalidParameter;
                        break;
                    case 0x8009002D:
                        errorCode = CompanionDeviceErrorCode.PinInternalError;
                        break;
                    default:
                        errorCode = CompanionDeviceErrorCode.StartRegistrationException;
                        break;
                }

                return errorCode;
            }

            LogManager.Instance.Write("Device ID : " + Device.DeviceId + " Status : " + _registrationResult.Status);

            switch (_registrationResult.Status)
            {
                case SecondaryAuthenticationFactorRegistrationStatus.Started:
                    {
                        errorCode = CompanionDeviceErrorCode.Success;
                        // The Success set just above is overwritten by ProtectAuthKey's result, so
                        // the Started path succeeds only when protecting the auth key succeeds.
                        errorCode = await ProtectAuthKey();
                        break;
                    }
                case SecondaryAuthenticationFactorRegistrationStatus.CanceledByUser:
                    {
                        errorCode = CompanionDeviceErrorCode.PinCanceledByUser;
                        break;
                    }
                case SecondaryAuthenticationFactorRegistrationStatus.PinSetupRequired:
                    {
                        errorCode = CompanionDeviceErrorCode.PinSetupRequired;
                        break;
                    }
                case SecondaryAuthenticationFactorRegistrationStatus.DisabledByPolicy:
                    {
                        errorCode = CompanionDeviceErrorCode.DisabledByPolicy;
                        break;
                    }
                case SecondaryAuthenticationFactorRegistrationStatus.Failed:
                    {
                        errorCode = CompanionDeviceErrorCode.RegistrationFailed;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            // Any non-success outcome, including a failed ProtectAuthKey, an unlisted status or a
            // user cancel, stops the registration before the code is returned.
            if (errorCode != CompanionDeviceErrorCode.Success)
            {
                this.StopRegistration();
            }

            return errorCode;
        }

        /// <summary>
        /// Finishes the registering CDF device to the system.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanionDeviceErrorCode> FinishRegisteringCdfDevice()
        {
            // Returns FinishRegistrationFailed without throwing when Device, the start result, the
            // configuration, its bytes or the Registration object is null.
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.FinishRegistrationFailed;
            try
            {
                LogManager.Instance.Write("In");
                if (Device != null)
                {
                    // Removes any existing registration with the same id from app settings and
                    // from the user's system registrations before finishing. UnregisterDeviceAsync
                    // logs and swallows its own errors, so failures there do not stop this path.
                    await UnregisterDeviceAsync(Device);
                    if (_registrationResult != null && Device.Configuration != null)
                    {
                        var configData = Device.Configuration.ToBytes();
                        if (configData != null && _registrationResult.Registration != null)
                        {
                            // The serialized configuration becomes the device's configuration data
                            // in the system. FindUserCompanionDevices reads it back through the
                            // ConfigData byte constructor.
                            await _registrationResult.Registration.FinishRegisteringDeviceAsync(configData.AsBuffer());
                            _registrationResult = null;
                            errorCode = CompanionDeviceErrorCode.Success;
                            LogManager.Instance.Write("Finished");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
                errorCode = CompanionDeviceErrorCode.FinishRegistrationException;
            }
            return errorCode;
        }

        /// <summary>
        /// Finishes the registering device for this app and stores it in the app settings.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanionDeviceErrorCode> FinishRegisteringInAppDevice()
        {
            // This path never calls the system finish step. Any exception is only logged, and the
            // result stays FinishRegistrationFailed.
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.FinishRegistrationFailed;
            try
            {
                await UnregisterDeviceAsync(Device);

                // The app record keeps AuthKey, device type and Bluetooth address from the
                // response, resets pass type to Confirm and passes true for both flag arguments.
                ConfigData configData = new ConfigData(null, Device.Configuration.AuthKey, QuavilorPassType.Confirm, Device.Configuration.DeviceType, true, true, Device.Configuration.BluetoothAddress, authenticationVersion.GetPCVersion());
                CompanionDeviceInfo appDevice = new CompanionDeviceInfo(Device.DeviceId, Device.DeviceFriendlyName, configData);
                this.Device = appDevice;

                // The list is written back through the AppCompanionDevices setter, as
                // UnregisterDeviceAsync also does. The unregister call above has already removed
                // any entry with the same id, so appending does not duplicate it.
                List<CompanionDeviceInfo> appDevices = AuthenticationLocalSettings.AppCompanionDevices;
                appDevices.Add(appDevice);
                AuthenticationLocalSettings.AppCompanionDevices = appDevices;

                errorCode = CompanionDeviceErrorCode.Success;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            return errorCode;
        }

        /// <summary>
        /// Is TPM device is available or not.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsTpmAvailable()
        {
            // Queries device interfaces of a fixed interface class GUID. An empty collection
            // returns false, the first enabled entry returns true, and a collection of only
            // disabled entries falls through to false.
            DeviceInformationCollection deviceCollection = await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{699fb98e-500b-4a5a-ba05-5f26d51168ad}\"");

            if (deviceCollection.Count == 0)
            {
                return false;
            }
            else
            {
                foreach (DeviceInformation deviceInfo in deviceCollection)
                {
                    if (deviceInfo.IsEnabled)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a 64-bit Bluetooth address to the device's HostName. Both failures return null
        /// and are reported through OnPasskeyReceived: BluetoothNotPaired when no device
        /// information is found, and BluetoothAccessDenied when FromIdAsync yields null.
        /// </summary>
        protected override async Task<HostName> GetBluetoothHostName(ulong bluetoothAddress)
        {
            HostName retVal = null;

            var deviceInfo = await BluetoothConnection.GetBluetoothDeviceInformation(bluetoothAddress);

            if (deviceInfo != null)
            {
                var bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);

                if (bluetoothDevice != null)
                {
                    retVal = bluetoothDevice.HostName;
                }
                else
                {
                    //Access Denied.
                    OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
                }
            }
            else
            {
                //Not Paired.
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothNotPaired);
            }

            return retVal;
        }

        /// <summary>
        /// Finds all registered CDF devices on this system.
        /// </summary>
        /// <param name="companionDeviceFindScope">The CompanionDeviceFindScope</param>
        public static async Task<List<CompanionDeviceInfo>> FindCompanionDevices(CompanionDeviceFindScope companionDeviceFindScope)
        {
            // Stays null for any scope the switch does not list, so callers get null rather than
            // an empty list.
            List<CompanionDeviceInfo> deviceInfos = null;
            switch (companionDeviceFindScope)
            {
                case CompanionDeviceFindScope.User:
                    {
                        deviceInfos = await FindUserCompanionDevices();
                        break;
                    }
                case CompanionDeviceFindScope.AllUsers:
                    {
                        deviceInfos = await FindAllUsersCompanionDevices();
                        break;
                    }
                case CompanionDeviceFindScope.App:
                    {
                        deviceInfos = FindAppCompanionDevices();
                        break;
                    }
                // PairedOnly behaves exactly like UserAndApp. The combined scopes append
                // app-settings entries after the system ones and do not remove devices that appear
                // in both.
                case CompanionDeviceFindScope.PairedOnly:
                case CompanionDeviceFindScope.UserAndApp:
                    {
                        deviceInfos = await FindUserCompanionDevices();
                        List<CompanionDeviceInfo> tmpDeviceInfos = FindAppCompanionDevices();
                        foreach (var tmpDeviceInfo in tmpDeviceInfos)
                        {
                            deviceInfos.Add(tmpDeviceInfo);
                        }
                        break;
                    }
                case CompanionDeviceFindScope.AllUsersAndApp:
                    {
                        deviceInfos = await FindAllUsersCompanionDevices();
                        List<CompanionDeviceInfo> tmpDeviceInfos = FindAppCompanionDevices();
                        foreach (var tmpDeviceInfo in tmpDeviceInfos)
                        {
                            deviceInfos.Add(tmpDeviceInfo);
                        }
                        break;
                    }
            }
            return deviceInfos;
        }

        /// <summary>
        /// Finds all registered CDF devices for current user on this system.
        /// </summary>
        private static async Task<List<CompanionDeviceInfo>> FindUserCompanionDevices()
        {
            List<CompanionDeviceInfo> deviceInfoData = new List<CompanionDeviceInfo>();
            // The id, friendly name and stored configuration bytes of each system entry are
            // rebuilt into a CompanionDeviceInfo. No registrations gives an empty, non-null list.
            var devices = await SecondaryAuthenticationFactorRegistration.FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope.User);

            LogManager.Instance.Write("Device Count : " + devices.Count);
            foreach (var device in devices)
            {
                ConfigData configData = new ConfigData(device.DeviceConfigurationData.ToArray());
                deviceInfoData.Add(new CompanionDeviceInfo(device.DeviceId, device.DeviceFriendlyName, configData));
            }
            return deviceInfoData;
        }

        /// <summary>
        /// Finds all registered CDF devices for all users on this system.
        /// </summary>
        private static async Task<List<CompanionDeviceInfo>> FindAllUsersCompanionDevices()
        {
            List<CompanionDeviceInfo> deviceInfoData = new List<CompanionDeviceInfo>();
            // Same rebuild as FindUserCompanionDevices, but it covers registrations of every user
            // on the machine.
            var devices = await SecondaryAuthenticationFactorRegistration.FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope.AllUsers);

            LogManager.Instance.Write("Device Count : " + devices.Count);
            foreach (var device in devices)
            {
                ConfigData configData = new ConfigData(device.DeviceConfigurationData.ToArray());
                deviceInfoData.Add(new CompanionDeviceInfo(device.DeviceId, device.DeviceFriendlyName, configData));
            }
            return deviceInfoData;
        }

        /// <summary>
        /// Finds all registered CDF devices for this apps on this system.
        /// </summary>
        private static List<CompanionDeviceInfo> FindAppCompanionDevices()
        {
            // Reads app settings synchronously and involves no system registration lookup.
            List<CompanionDeviceInfo> deviceInfoData = AuthenticationLocalSettings.AppCompanionDevices;

            LogManager.Instance.Write("Device Count : " + deviceInfoData.Count);
            return deviceInfoData;
        }

        /// <summary>
        /// Unregister all registered CDF devices this system.
        /// </summary>
        public static async Task UnregisterDevicesAsync()
        {
            LogManager.Instance.Write("In");

            // UserAndApp scope leaves devices registered by other users in place. Each removal is
            // awaited in turn and repeats its own lookups.
            var devices = await FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
            foreach (var device in devices)
            {
                await UnregisterDeviceAsync(device);
            }
        }

        /// <summary>
        /// Unregister the registered CDF device.
        /// </summary>
        /// <param name="device">The device to be unregistered.</param>
        public static async Task UnregisterDeviceAsync(CompanionDeviceInfo device)
        {
            // Errors are logged and swallowed, so callers cannot tell whether removal worked. A
            // null device also ends here when DeviceId is read.
            try
            {
                LogManager.Instance.Write("Device ID : " + device.DeviceId);

                //Remove registered device from the App settings
                List<CompanionDeviceInfo> companionDevices = await FindCompanionDevices(CompanionDeviceFindScope.App);
                // Matching uses string equality, which is case-sensitive, so "0A1B" and "0a1b"
                // count as different devices.
                CompanionDeviceInfo tempDevice = companionDevices.FirstOrDefault(x => x.DeviceId == device.DeviceId);
                if (tempDevice != null)
                {
                    companionDevices.Remove(tempDevice);
                    AuthenticationLocalSettings.AppCompanionDevices = companionDevices;
                }

                // The system entry is found by the same DeviceId, but the system call removes it
                // using that entry's CdfDeviceId.
                CompanionDeviceInfo finindDevice = (await FindCompanionDevices(CompanionDeviceFindScope.User)).FirstOrDefault(x => x.DeviceId == device.DeviceId);
                if (finindDevice != null)
                {
                    await Windows.Security.Authentication.Identity.Provider.SecondaryAuthenticationFactorRegistration.UnregisterDeviceAsync(finindDevice.CdfDeviceId);
                }

                // A Phone-type device clears the stored phone USB id even when neither lookup
                // found it.
                if (device.Configuration.DeviceType == DeviceType.Phone)
                {
                    AuthenticationLocalSettings.PhoneCompanionUsbId = string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        #endregion

        #region Callback
        /// <summary>
        /// Invoked when CDF remote device is not found.
        /// </summary>
        /// <param name="sender">Provides information about the event.</param>
        /// <param name="e">The ConnectionInformation.</param>
        protected override void Instance_EnumerationCompleted(object sender, Quavilor.ValnoRia.Connection.ConnectionInformation e)
        {
            // Reports enumeration completion as BluetoothAccessDenied through the same callback
            // that delivers passkey results.
            OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
        }

        /// <summary>
        /// async void means exceptions go to the catch below rather than to the event raiser. For
        /// Bluetooth, the remote name is set first, and the request is then sent for every
        /// connection type.
        /// </summary>
        protected override async void AuthenticationConnection_Connected(object sender, ConnectedEventArgs e)
        {
            LogManager.Instance.Write("In");
            try
            {
                if (ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    await base.SetBluetoothDeviceName(e.RemoteHostName);
                }

                SendRegistration();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Fills the device record from the response and returns the PIN only when the returned
        /// challenge verifies. Otherwise it returns an empty string, and ErrorCode says why.
        /// </summary>
        private string GetPasskeyFromResponse(ResponsePacket response)
        {
            string passkey = string.Empty;
            if (response.Body != null)
            {
                var body = new CdfRegistrationResponseBody(response.Body);

                // Pass type is computed from three capability fields in the body and replaces the
                // Confirm value set by StartRegistration.
                this.Device.Configuration.QuavilorPassType = GetQuavilorPassType(body.IsQuavilorPassSupported, body.IsLegacyFingerAvailable, body.SupportedBioAuthType);
                this.Device.Configuration.DeviceType = (DeviceType)body.DeviceType;

                // Without a device id, the id comes from the remote host's display name passed
                // through ConverHexStringToUlong. It is formatted with "X" as uppercase hex
                // without leading zeros, so a value of 0x00AB gives "AB". A null RemoteHostName
                // passes null to the converter.
                if (string.IsNullOrEmpty(response.DeviceId))
                {
                    // Add for the device which has null DeviceId case.
                    this.Device.DeviceId = ConverHexStringToUlong(RemoteHostName?.DisplayName).ToString("X");
                }
                else
                {
                    this.Device.DeviceId = response.DeviceId;
                }

                // The Bluetooth address prefers the response's MAC address and falls back to the
                // remote host's display name. Both go through ConverHexStringToUlong.
                if (string.IsNullOrEmpty(response.MacAddress))
                {
                    // Add for the device which has null MacAddress case.

                    this.Device.Configuration.BluetoothAddress = ConverHexStringToUlong(RemoteHostName?.DisplayName);
                }
                else
                {
                    // Add for the devices which have MacAddress case.
                    this.Device.Configuration.BluetoothAddress = ConverHexStringToUlong(response.MacAddress);
                }

                // An empty or missing name keeps the earlier friendly name, which
                // StartRegistration set to empty.
                if (!string.IsNullOrEmpty(response.DeviceName))
                {
                    this.Device.DeviceFriendlyName = response.DeviceName;
                }

                // Device type and the remote public key are set on the shared helper before
                // CalculateSecret, and the challenge check runs after the secret is computed.
                EcdhHelper.Instance.SetDeviceType(body.DeviceType);
                EcdhHelper.Instance.SetRemotePubKey(body.PublicKeyBytes);
                EcdhHelper.Instance.CalculateSecret();

                if (EcdhHelper.Instance.VerifyChallengeData(body.ChallengeBytes))
                {
                    // The PIN is created from the same helper state, and only after verification
                    // passes.
                    passkey = EcdhHelper.Instance.CreateUserPIN();

                    ErrorCode = CompanionDeviceErrorCode.Success;
                }
                else
                {
                    ErrorCode = CompanionDeviceErrorCode.ChallengeDataVerificationFailed;
                }
            }
            else
            {
                // An empty body leaves the device record untouched and returns an empty passkey.
                ErrorCode = CompanionDeviceErrorCode.RegistrationResponseBodyIsNull;
            }

            return passkey;
        }

        #endregion
    }
}
