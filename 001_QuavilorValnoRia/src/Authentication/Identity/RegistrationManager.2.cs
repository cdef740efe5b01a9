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
    public class RegistrationManager : AuthenticationManager
    {
        #region Field

        private SecondaryAuthenticationFactorRegistrationResult _registrationResult;
        private static RegistrationManager _instance;

        #endregion

        #region Event

        /// <summary>
        /// Occurs when passkey is received from companion device.
        /// </summary>
        public event TypedEventHandler<RegistrationManager, PasskeyReceivedEventArgs> PasskeyReceived;

        /// <summary>
        /// Occurs when Quavilor Passkey & PIN confirmed by user.
        /// </summary>
        public event TypedEventHandler<RegistrationManager, PasskeyConfirmedEventArgs> PasskeyConfirmed;

        #endregion

        #region Properties

        /// <summary>
        /// Gets Is SettingsApp or not.
        /// </summary>
        public bool IsForSettings { get; private set; }

        /// <summary>
        /// Gets Remote HostName.
        /// </summary>
        public HostName RemoteHostName { get; private set; } = null;

        /// <summary>
        /// Gets the singleton object for managing CDF registration.
        /// </summary>
        public static RegistrationManager Instance
        {
            // Lazy creation is not synchronised, so first access is expected from a single thread.
            get
            {
                if (_instance == null)
                {
                    _instance = new RegistrationManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets the maximum number of available device is registered.
        /// </summary>
        public int MaxRegistrationAvailableDevice { get; private set; } = 2;

        /// <summary>
        /// Gets a value that indicates the error of the method.
        /// </summary>
        public CompanionDeviceErrorCode ErrorCode { get; private set; } = CompanionDeviceErrorCode.Unknown;

        #endregion

        #region Constructor

        private RegistrationManager()
        {
        }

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
            // A new config is built for every registration. The pass type starts as Confirm and is
            // refined once the companion reports its capabilities. The sixth argument is the
            // inverse of isForUnlock.
            ConfigData configDataData = new ConfigData(
                null,
                null,
                QuavilorPassType.Confirm,
                DeviceType.Phone,
                true,
                !isForUnlock,
                0);

            this.Device = new CompanionDeviceInfo(deviceId, string.Empty, configDataData);

            AuthenticationKind = AuthenticationKind.Register;
            ValnoRiaConnectionType = connectionType;

            // The connection must exist before any connect call below, because the callbacks route
            // through it.
            _authenticationConnection = CreateAuthenticationConnection();

            // With a remote address, Bluetooth connects by address and other types connect by host
            // name to the authentication port. Without an address, only Wi-Fi and USB start
            // discovery by device ID. Bluetooth with no address starts nothing.
            if (!string.IsNullOrEmpty(remoteAddress))
            {
                if (connectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    // Bluetooth addresses are parsed as plain hex with no separators. A value with
                    // colons or other characters makes ulong.Parse throw.
                    ConnectBluetooth(ulong.Parse(remoteAddress, NumberStyles.HexNumber));
                }
                else
                {
                    HostName remoteHostName = new HostName(remoteAddress);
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
        /// Stops the registering CDF device and closes the connection.
        /// </summary>
        public void StopRegistration()
        {
            // Handlers are detached before disposal so that late events from the closing
            // connection do not reach this manager. The field is nulled so that a second call does
            // nothing.
            if (_authenticationConnection != null)
            {
                _authenticationConnection.Received -= AuthenticationConnection_Received;
                _authenticationConnection.Connected -= AuthenticationConnection_Connected;
                _authenticationConnection.Disconnected -= AuthenticationConnection_Disconnected;
                _authenticationConnection.Dispose();
                _authenticationConnection = null;
            }

            // The UDP watcher is stopped even when no connection exists.
            this.StopUdpWatcher();
        }

        /// <summary>
        /// Sends a request packet to a companion device to get a passkey.
        /// </summary>
        public void SendRegistration()
        {
            LogManager.Instance.Write("In");
            try
            {
                RequestPacket requestPacket = null;

                // A fresh key pair is created for every request, and the challenge is generated
                // alongside it. Both must stay live in EcdhHelper until the RegistrationResponse
                // arrives, because GetPasskeyFromResponse verifies against them.
                EcdhHelper.Instance.CreateEcdhKeyPair();

                byte[] pubKeyData = EcdhHelper.Instance.GetPubKey();
                byte[] challengeData = EcdhHelper.Instance.CreateChallengeData();
                ManufacturerType manufacturerType = GetManufacturerType();
                // The app-authentication flag is sent inverted. The Settings flag tells the
                // companion which host started the request.
                IRequestBodyPacket requestBodyPacket = new CdfRegistrationRequestBody(pubKeyData, challengeData, RfcommPhoneTriggerUuid.ToString("D"), manufacturerType, !Device.Configuration.IsAppAuthentication, IsForSettings);

                requestPacket = new RequestPacket(TagType.Cdf, SubTagType.RegistrationRequest, "RegisterCDF", requestBodyPacket, LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName);

                SendPacket(requestPacket.ToCommandBytes());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Sends a request packet to CDF device for pin confirmation.
        /// </summary>
        /// <param name="isPinConfirmOk">Is pin confirmed.</param>
        /// <returns></returns>
        public async Task SendPasskeyConfirm(bool isPinConfirmOk)
        {
            try
            {
                ResponsePacket responsePacket = null;
                // The unknown result is always replaced. OK pairs with PinConfirmed and anything
                // else pairs with user-cancelled.
                ConfirmPinResultType confirmPinResultType = ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_UNKNOWN;
                StatusCode statusCode = StatusCode.Unknown;
                if (isPinConfirmOk)
                {
                    confirmPinResultType = ConfirmPinResultType.OK;
                    statusCode = Protocol.StatusCode.PinConfirmed;
                }
                else
                {
                    confirmPinResultType = ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_USERCANCELED;
                    statusCode = Protocol.StatusCode.PinCanceled;
                }

                responsePacket = new ResponsePacket(TagType.Cdf, SubTagType.PinConfirmResponse, statusCode, new CdfPinConfirmRequestBody(confirmPinResultType), LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName);

                await SendPacketAsync(responsePacket.ToCommandBytes());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Sends the unlock option to CDF device.
        /// </summary>
        /// <param name="isUnlockEnabled">Is unlock enabled.</param>
        /// <returns></returns>
        public async Task SendUnlockOption(bool isUnlockEnabled)
        {
            try
            {
                LogManager.Instance.Write("isUnlockEnabled : " + isUnlockEnabled);

                RequestPacket packet = null;

                packet = new RequestPacket(TagType.Cdf, SubTagType.UnlockOptionRequest, "UnlockOption", new UnlockOptionRequestBody(isUnlockEnabled), LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName);

                await SendPacketAsync(packet.ToCommandBytes());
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
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.StartRegistrationFailed;
            LogManager.Instance.Write("In");

            // The device key and auth key are created here. Both are passed to the system
            // registration below, and the auth key is then replaced in place by its protected
            // form. From this point Device.Configuration.AuthKey holds the protected bytes, not
            // the raw key.
            EcdhHelper.Instance.CreateDeviceKeyAndAuthKeyForCDF();

            var deviceKey = EcdhHelper.Instance.GetDeviceKeyForCDF();
            this.Device.Configuration.AuthKey = EcdhHelper.Instance.GetAuthKeyForCDF();
            var capabilities = SecondaryAuthenticationFactorDeviceCapabilities.SecureStorage;

            try
            {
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
                // The HResult is read as unsigned so it can be compared with the 0x8009xxxx
                // literals, which do not fit in a signed int. Two known codes map to specific PIN
                // errors and anything else becomes StartRegistrationException.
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
                        // Success is only provisional. The final result is whatever key protection
                        // returns, so a protection failure overrides the Started status.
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
                // Any status not listed leaves the result as StartRegistrationFailed, which also
                // triggers StopRegistration below.
                default:
                    {
                        break;
                    }
            }

            // Every non-success result, including the exception path's early return, is meant to
            // tear down the connection. The exception path returns before reaching this point, so
            // it does not call StopRegistration.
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
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.FinishRegistrationFailed;
            try
            {
                LogManager.Instance.Write("In");
                if (Device != null)
                {
                    // Any earlier registration with the same device ID is removed first, from both
                    // app settings and the system, so finishing does not leave a duplicate entry.
                    await UnregisterDeviceAsync(Device);
                    if (_registrationResult != null && Device.Configuration != null)
                    {
                        var configData = Device.Configuration.ToBytes();
                        // Failure stays FinishRegistrationFailed unless the start result, its
                        // Registration object and serialised config are all present.
                        // _registrationResult is cleared only on success, so it cannot be finished
                        // twice.
                        if (configData != null && _registrationResult.Registration != null)
                        {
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
        /// Starts the registering device for this app.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanionDeviceErrorCode> StartRegisteringInAppDevice()
        {
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.StartRegistrationFailed;
            try
            {
                LogManager.Instance.Write("In");

                EcdhHelper.Instance.CreateDeviceKeyAndAuthKeyForCDF();
                EcdhHelper.Instance.GetDeviceKeyForCDF();
                this.Device.Configuration.AuthKey = EcdhHelper.Instance.GetAuthKeyForCDF();

                errorCode = await ProtectAuthKey();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            return errorCode;
        }

        /// <summary>
        /// Finishes the registering device for this app and stores it in the app settings.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanionDeviceErrorCode> FinishRegisteringInAppDevice()
        {
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.FinishRegistrationFailed;
            try
            {
                // This removes the old entry before the new app device is appended, so the app
                // list holds at most one entry per device ID.
                await UnregisterDeviceAsync(Device);

                // The new config keeps the protected auth key and Bluetooth address but resets the
                // pass type to Confirm.
                ConfigData configData = new ConfigData(null, Device.Configuration.AuthKey, QuavilorPassType.Confirm, Device.Configuration.DeviceType, true, true, Device.Configuration.BluetoothAddress);
                CompanionDeviceInfo appDevice = new CompanionDeviceInfo(Device.DeviceId, Device.DeviceFriendlyName, configData);
                this.Device = appDevice;

                // The list is written back through the setter. Adding to the returned list alone
                // is not relied on to persist.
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
            DeviceInformationCollection deviceCollection = await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{699fb98e-500b-4a5a-ba05-5f26d51168ad}\"");

            // This returns true only if at least one matching interface is enabled. Present but
            // disabled devices count as unavailable.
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

        private async Task<CompanionDeviceErrorCode> ProtectAuthKey()
        {
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.EncryptionFailed;
            // The "LOCAL=user" descriptor ties the protected key to the current user on this
            // machine, so another user cannot unprotect it.
            var Provider = new DataProtectionProvider("LOCAL=user");
            var encryptedAuthKey = await Provider.ProtectAsync(Device.Configuration.AuthKey.AsBuffer());

            if (encryptedAuthKey != null)
            {
                // The plaintext auth key is overwritten with the protected blob. Later ConfigData
                // serialisation in FinishRegistering stores this protected form.
                Device.Configuration.AuthKey = encryptedAuthKey.ToArray();
                errorCode = CompanionDeviceErrorCode.Success;
            }
            else
            {
                LogManager.Instance.Write("Encrypted Key is null.");
            }
            return errorCode;
        }

        private async Task<HostName> GetBluetoothHostName(ulong bluetoothAddress)
        {
            HostName retVal = null;

            var deviceInfo = await BluetoothConnection.GetBluetoothDeviceInformation(bluetoothAddress);

            if (deviceInfo != null)
            {
                // A null device here, after device information was found, is reported as access
                // denied. Missing information is reported as not paired. Both return a null host
                // name.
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
        /// Gets a type of manufacturer for local device.
        /// </summary>
        public static ManufacturerType GetManufacturerType()
        {
            ManufacturerType retVal = ManufacturerType.Others;
            try
            {
                Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation deviceInfo = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
                string systemManufacturer = deviceInfo.SystemManufacturer;
                string systemProductName = deviceInfo.SystemProductName;

                if (!string.IsNullOrEmpty(systemManufacturer))
                {
                    systemManufacturer = systemManufacturer.ToLower();

                    // The match is on the lowercased manufacturer name, and the product name is
                    // checked only within that manufacturer. Any failure to read device
                    // information leaves the result as Others.
                    if (systemManufacturer.Contains("quavilor electronics"))
                    {
                        retVal = ManufacturerType.Quavilor;

                        if (!string.IsNullOrEmpty(systemProductName))
                        {
                            systemProductName = systemProductName.ToLower();

                            if (systemProductName.Contains("galaxy"))
                            {
                                retVal = ManufacturerType.Galaxy;
                            }
                        }
                    }
                }

                LogManager.Instance.Write("ManufacturerType : " + retVal);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            return retVal;
        }

        #region Converting

        /// <summary>
        /// Converts a hex string to an UInt64 value.
        /// </summary>
        /// <param name="hexString">The hex string for converting to UInt64 value.</param>
        /// <returns></returns>
        public static ulong ConverHexStringToUlong(string hexString)
        {
            ulong ul = 0;
            try
            {
                string numbers = "0123456789ABCDEF";
                // Only uppercase hex digits survive this filter. Separators are dropped and so are
                // lowercase letters, so "aa:bb:01" keeps only "01". The parse then throws on an
                // empty or over-long result, which ends in the catch.
                hexString = new string(hexString.Where(x => numbers.Contains(x)).ToArray());
                // Returns the parsed value, or 0 if parsing fails (empty input, more than 16
                // digits, or a null argument). For example "AABBCC112233" gives 0xAABBCC112233.
                // Callers cannot tell a real 0 from a failure.
                ul = ulong.Parse(hexString, NumberStyles.HexNumber);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            return ul;
        }
        #endregion

        /// <summary>
        /// If the companion supports the pass feature, the pass type follows its reported biometric
        /// type, and unknown types fall back to Confirm. Otherwise only finger-capable devices with
        /// legacy finger available get LegacyFingerprint, and everything else is Confirm. The
        /// initial value is always overwritten.
        /// </summary>
        private QuavilorPassType GetQuavilorPassType(bool isQuavilorPassSupported, bool isLegacyFingerAvailable, SupportedBioAuthType supportedBioAuthType)
        {
            QuavilorPassType quavilorPassType = QuavilorPassType.FingerPrintIris;

            if (isQuavilorPassSupported)
            {
                switch (supportedBioAuthType)
                {
                    case SupportedBioAuthType.BIO_AUTH_TYPE_FINGER:
                        {
                            quavilorPassType = QuavilorPassType.FingerPrint;
                            break;
                        }
                    case SupportedBioAuthType.BIO_AUTH_TYPE_IRIS:
                        {
                            quavilorPassType = QuavilorPassType.Iris;
                            break;
                        }
                    case SupportedBioAuthType.BIO_AUTH_TYPE_MULTI:
                        {
                            quavilorPassType = QuavilorPassType.FingerPrintIris;
                            break;
                        }
                    default:
                        {
                            quavilorPassType = QuavilorPassType.Confirm;
                            break;
                        }
                }
            }
            else
            {
                if (supportedBioAuthType == SupportedBioAuthType.BIO_AUTH_TYPE_FINGER)
                {
                    if (isLegacyFingerAvailable)
                    {
                        quavilorPassType = QuavilorPassType.LegacyFingerprint;
                    }
                    else
                    {
                        quavilorPassType = QuavilorPassType.Confirm;
                    }
                }
                else
                {
                    quavilorPassType = QuavilorPassType.Confirm;
                }
            }
            LogManager.Instance.Write("quavilorPassType : " + quavilorPassType);
            return quavilorPassType;
        }

        /// <summary>
        /// Invokes passkeyreceived event.
        /// </summary>
        /// <param name="errorCode">The CompanionDeviceErrorCode</param>
        /// <param name="passkey">Received passkey from remote device or empty.</param>
        public void OnPasskeyReceived(CompanionDeviceErrorCode errorCode, string passkey = "")
        {
            // The passkey defaults to empty, so error notifications carry no passkey.
            PasskeyReceived?.Invoke(this, new PasskeyReceivedEventArgs(passkey, Device, errorCode));
        }

        /// <summary>
        /// Invokes passkeyconfirmed event.
        /// </summary>
        /// <param name="errorCode">The CompanionDeviceErrorCode</param>
        public void OnPasskeyConfirmed(CompanionDeviceErrorCode errorCode)
        {
            PasskeyConfirmed?.Invoke(this, new PasskeyConfirmedEventArgs(Device, errorCode));
        }

        /// <summary>
        /// Finds all registered CDF devices on this system.
        /// </summary>
        /// <param name="companionDeviceFindScope">The CompanionDeviceFindScope</param>
        public static async Task<List<CompanionDeviceInfo>> FindCompanionDevices(CompanionDeviceFindScope companionDeviceFindScope)
        {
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
                case CompanionDeviceFindScope.UserAndApp:
                    {
                        deviceInfos = await FindUserCompanionDevices();
                        List<CompanionDeviceInfo> tmpDeviceInfos = FindAppCompanionDevices();
                        // The user or all-users list is extended in place with app-stored devices.
                        // No de-duplication is done, so a device in both stores appears twice.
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
            // This returns null for a scope value not handled above.
            return deviceInfos;
        }

        /// <summary>
        /// Finds all registered CDF devices for current user on this system.
        /// </summary>
        private static async Task<List<CompanionDeviceInfo>> FindUserCompanionDevices()
        {
            List<CompanionDeviceInfo> deviceInfoData = new List<CompanionDeviceInfo>();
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
            try
            {
                LogManager.Instance.Write("Device ID : " + device.DeviceId);

                //Remove registered device from the App settings
                List<CompanionDeviceInfo> companionDevices = await FindCompanionDevices(CompanionDeviceFindScope.App);
                // Removal matches by DeviceId, and only the first match is removed from app
                // settings.
                CompanionDeviceInfo tempDevice = companionDevices.FirstOrDefault(x => x.DeviceId == device.DeviceId);
                if (tempDevice != null)
                {
                    companionDevices.Remove(tempDevice);
                    AuthenticationLocalSettings.AppCompanionDevices = companionDevices;
                }

                CompanionDeviceInfo finindDevice = (await FindCompanionDevices(CompanionDeviceFindScope.User)).FirstOrDefault(x => x.DeviceId == device.DeviceId);
                if (finindDevice != null)
                {
                    // The system is given CdfDeviceId from the registered record, not the caller's
                    // object, so the ID the system actually stored is used.
                    await Windows.Security.Authentication.Identity.Provider.SecondaryAuthenticationFactorRegistration.UnregisterDeviceAsync(finindDevice.CdfDeviceId);
                }

                // Clearing the stored USB ID happens for any phone device, whether or not a
                // registration was found above.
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
        protected override void Instance_EnumerationCompleted(object sender, Connection.ConnectionInformation e)
        {
            // When enumeration completes, the user is always told access was denied. No other
            // outcome is reported from here.
            OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
        }

        /// <summary>
        /// Invoked when CDF remote device is found to register.
        /// </summary>
        /// <param name="sender">Provides information about the event.</param>
        /// <param name="e">The ConnectionInformation.</param>
        protected override void Instance_DeviceFound(object sender, Connection.ConnectionInformation e)
        {
            base.Instance_DeviceFound(sender, e);
        }

        protected override async void AuthenticationConnection_Connected(object sender, ConnectedEventArgs e)
        {
            LogManager.Instance.Write("In");
            try
            {
                if (ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    // For Bluetooth, the device name is resolved before the request is sent so
                    // that it can accompany the registration.
                    await base.SetBluetoothDeviceName(e.RemoteHostName);
                }

                // Registration is sent once per successful connection. The async void handler's
                // catch keeps exceptions from escaping to the event source.
                SendRegistration();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        protected override void AuthenticationConnection_Disconnected(object sender, DisconnectedEventArgs e)
        {
            LogManager.Instance.Write("In");

            // Each disconnect reason reaches the UI through the passkey event with an empty
            // passkey, so listeners must check the error code before using the passkey.
            if (e.Reason == DisconnectionReason.AccessDenied)
            {
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
            }
            else if (e.Reason == DisconnectionReason.Unpaired)
            {
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothUnpaired);
            }
            else if (e.Reason == DisconnectionReason.NotPaired)
            {
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothNotPaired);
            }
            else
            {
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothDisconnected);
            }
        }

        protected override void AuthenticationConnection_Received(object sender, ReceivedEventArgs e)
        {
            try
            {
                // The remote host is recorded before parsing, because the passkey step falls back
                // to its display name for device ID and address.
                RemoteHostName = e.RemoteHostName;
                //Parsing the response
                base.AuthenticationConnection_Received(sender, e);

                ResponsePacket response = new ResponsePacket(e.ReceivedData);

                LogManager.Instance.Write($"AuthenticationStatus : {response.StatusCode}, Tag : {response.Tag}, Sub Tag : {response.SubTag}, Version : {response.Version}");
                if (response.Tag == TagType.Cdf)
                {
                    switch (response.SubTag)
                    {
                        case SubTagType.RegistrationResponse:
                            this.ProcessPasskey(response);
                            break;
                        case SubTagType.PinConfirmResponse:
                            this.ProcessPasskeyConfirmation(response);
                            break;
                        default:
                            return;
                    }

                    // Any failed registration or PIN step closes the connection. Sub-tags that are
                    // not handled return early and leave it open.
                    if (ErrorCode != CompanionDeviceErrorCode.Success)
                    {
                        this.StopRegistration();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        private void ProcessPasskey(ResponsePacket response)
        {

            string passkey = string.Empty;

            // Maximum-registered and not-secured responses skip passkey generation. The event is
            // still raised with an empty passkey and the matching error.
            if (response.StatusCode == StatusCode.MaximumDeviceRegistered)
            {
                this.HandleMaximumDeviceRegisteredError(response);
            }
            else if (response.StatusCode == StatusCode.DeviceNotSecured)
            {
                this.HandleDeviceNotSecuredError();
            }
            else
            {
                passkey = GetPasskeyFromResponse(response);
            }

            OnPasskeyReceived(ErrorCode, passkey);
        }

        private void ProcessPasskeyConfirmation(ResponsePacket response)
        {
            // Any confirm result other than OK, including unknown values, is treated as
            // cancellation.
            var body = new CdfPinConfirmResponseBody(response.Body);

            if (body.ConfirmPinResult == Protocol.ConfirmPinResultType.OK)
            {
                ErrorCode = CompanionDeviceErrorCode.Success;
            }
            else
            {
                ErrorCode = CompanionDeviceErrorCode.PinConfirmationCanceled;
            }

            OnPasskeyConfirmed(ErrorCode);
        }

        private void HandleMaximumDeviceRegisteredError(ResponsePacket response)
        {
            ErrorCode = CompanionDeviceErrorCode.MaximumDeviceRegistered;

            int maxDevices;
            // The limit is updated only when the description parses as an integer. Otherwise the
            // previous value remains, initially 2.
            if (!string.IsNullOrEmpty(response.Description) && int.TryParse(response.Description, out maxDevices))
            {
                MaxRegistrationAvailableDevice = maxDevices;
            }
        }

        private void HandleDeviceNotSecuredError()
        {
            ErrorCode = CompanionDeviceErrorCode.DeviceNotSecured;
        }

        private string GetPasskeyFromResponse(ResponsePacket response)
        {
            string passkey = string.Empty;
            if (response.Body != null)
            {
                var body = new CdfRegistrationResponseBody(response.Body);

                this.Device.Configuration.QuavilorPassType = GetQuavilorPassType(body.IsQuavilorPassSupported, body.IsLegacyFingerAvailable, body.SupportedBioAuthType);
                this.Device.Configuration.DeviceType = (DeviceType)body.DeviceType;

                // response.DeviceId, when present, replaces the ID passed to StartRegistration.
                if (string.IsNullOrEmpty(response.DeviceId))
                {
                    // Add for the device which has null DeviceId case.
                    this.Device.DeviceId = ConverHexStringToUlong(RemoteHostName?.DisplayName).ToString("X");
                }
                else
                {
                    this.Device.DeviceId = response.DeviceId;
                }

                // The Bluetooth address comes from the packet MAC address when present, or else
                // from the remote host name. Either source goes through the same hex filter, so it
                // is 0 when nothing parses.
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

                // The friendly name is replaced only when the companion supplies a non-empty name.
                if (!string.IsNullOrEmpty(response.DeviceName))
                {
                    this.Device.DeviceFriendlyName = response.DeviceName;
                }

                // These four steps run in order. Device type and remote public key must be set
                // before the shared secret is calculated, and the challenge is checked against
                // that secret. The passkey is created only when the challenge verifies.
                EcdhHelper.Instance.SetDeviceType(body.DeviceType);
                EcdhHelper.Instance.SetRemotePubKey(body.PublicKeyBytes);
                EcdhHelper.Instance.CalculateSecret();

                // A passkey shown to the user exists only after this check passes. On failure the
                // passkey stays empty and ErrorCode makes the Received handler stop the
                // registration.
                if (EcdhHelper.Instance.VerifyChallengeData(body.ChallengeBytes))
                {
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
                // With no body no keys are exchanged and no passkey is produced.
                ErrorCode = CompanionDeviceErrorCode.RegistrationResponseBodyIsNull;
            }

            return passkey;
        }

        #endregion
    }
}
