/*
 * Builds and checks the companion-device authentication exchange for AuthenticationManager. Unlock
 * uses the Windows secondary authentication factor APIs; every other kind uses an HMAC check keyed
 * by a DPAPI-protected auth key. The factory methods pick the device and connection type. When a
 * connection reports Connected, the manager resolves the device if it is missing and sends
 * authentication. The request builders generate nonces and a random 32-byte local session key, and
 * they store _localSessionKey, _sessionKeyManager, _cdfAuthenticationResult and _nonceSk for
 * VerifyAuthenticationAsync to use later. GetDecryptedAuthKey supplies the auth key to every step,
 * moving it to DPAPI protection on first use and saving the updated configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Authentication.Identity.Provider;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Windows.System.Threading;

using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.ExchangeActiveSyncProvisioning;
using Quavilor.ValnoRia.Authentication.Connection;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using Quavilor.ValnoRia.Connection.Udp;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public partial class AuthenticationManager
    {
        /// <summary>
        /// Set to true only by CreateListener. StopAuthentication uses it to decide whether to keep
        /// the connection field and its event handlers.
        /// </summary>
        public bool IsPhoneTrigger { get; protected set; }

        /// <summary>
        /// Kept from StartAuthenticationAsync so VerifyAuthenticationAsync can finish the same
        /// platform authentication. It stays null for non-Unlock kinds or when starting threw.
        /// </summary>
        private SecondaryAuthenticationFactorAuthenticationResult _cdfAuthenticationResult = null;
        /// <summary>
        /// Created from the decrypted auth key each time a request body is built.
        /// VerifyAuthenticationAsync uses it to derive the common session key, and it stays null if
        /// building failed before creation.
        /// </summary>
        private SessionKeyManager _sessionKeyManager = null;
        /// <summary>
        /// A listener starts with no device and is fixed to Unlock. The device is resolved later
        /// from the remote Bluetooth address in AuthenticationConnection_Connected.
        /// </summary>
        public static AuthenticationManager CreateListener()
        {
            var manager = AuthenticationManager.Create((CompanionDeviceInfo)null, AuthenticationKind.Unlock);
            manager.IsPhoneTrigger = true;

            return manager;
        }

        public static async Task<AuthenticationManager> CreateAsync(string deviceId, AuthenticationKind authenticationKind)
        {
            // If no registered device matches deviceId, device is null. Create then leaves Device
            // unset, so request building later reports NoRegisteredDevice.
            var devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsersAndApp);
            var device = devices.FirstOrDefault(x => x.DeviceId == deviceId); 

            return AuthenticationManager.Create(device, authenticationKind);
        }

        public static AuthenticationManager Create(CompanionDeviceInfo device, AuthenticationKind authenticationKind)
        {
            var manager = new AuthenticationManager();
            // The connection type starts from the global setting. Only a wearable device overrides
            // it to Bluetooth.
            manager.ValnoRiaConnectionType = ValnoRiaSettings.ValnoRiaConnectionType;

            if (device != null)
            {
                LogManager.Instance.Write("Device ID : " + device.DeviceId);

                if (device.Configuration.DeviceType == DeviceType.Wearable)
                {
                    manager.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
                }

                manager.Device = device;
            }

            manager.AuthenticationKind = authenticationKind;

            return manager;
        }

        public void StopAuthentication()
        {
            // In phone-trigger mode the connection is disposed but the field and handlers stay
            // attached. Otherwise handlers are detached before disposal so no late event reaches
            // this manager, and the field is cleared. The UDP watcher is stopped in both modes.
            LogManager.Instance.Write("In");

            if (this.IsPhoneTrigger)
            {
                if (_authenticationConnection != null)
                {
                    _authenticationConnection.Dispose();
                }
            }
            else
            {
                if (_authenticationConnection != null)
                {
                    _authenticationConnection.Received -= AuthenticationConnection_Received;
                    _authenticationConnection.Connected -= AuthenticationConnection_Connected;
                    _authenticationConnection.Disconnected -= AuthenticationConnection_Disconnected;
                    _authenticationConnection.Dispose();
                    _authenticationConnection = null;
                }
            }
            this.StopUdpWatcher();
        }

        /// <summary>
        /// Returns null when there is no device, when the chosen builder fails, or on any
        /// exception. Exceptions are only logged, so callers must treat null as failure.
        /// </summary>
        private async Task<CdfAuthenticationRequestBody> CreateAuthenticationRequestBodyAsync()
        {
            LogManager.Instance.Write("In");

            CdfAuthenticationRequestBody cdfAuthenticationRequestBody = null;
            try
            {
                if (this.Device != null)
                {
                    // This fresh 32-byte random value is the service nonce handed to whichever
                    // builder runs.
                    var cdfNonce = CryptographicBuffer.GenerateRandom(32);

                    // Unlock goes through the platform start call. Register, InApp and the silent
                    // kinds build everything locally.
                    if (this.AuthenticationKind == Identity.AuthenticationKind.Unlock)
                    {
                        cdfAuthenticationRequestBody = await this.CreateCdfAuthenticationRequestBodyAsync(cdfNonce);
                    }
                    else
                    {
                        cdfAuthenticationRequestBody = await this.CreateInAppAuthenticationRequestBodyAsync(cdfNonce);
                    }

                    // A null body means the builder already reported or logged its failure, so no
                    // flags are set.
                    if (cdfAuthenticationRequestBody != null)
                    {
                        switch (this.AuthenticationKind)
                        {
                            case Identity.AuthenticationKind.Register:
                                {
                                    cdfAuthenticationRequestBody.IsEnrollRequest = true;
                                }
                                break;

                            case Identity.AuthenticationKind.Unlock:
                                {
                                    cdfAuthenticationRequestBody.IsForUnlock = true;
                                }
                                break;

                            case Identity.AuthenticationKind.InApp:
                                {
                                    // For InApp, only a wearable device is also marked as an
                                    // unlock request.
                                    if (this.Device.Configuration.DeviceType == DeviceType.Wearable)
                                    {
                                        cdfAuthenticationRequestBody.IsForUnlock = true;
                                    }
                                }
                                break;

                            case Identity.AuthenticationKind.SilentPhone:
                                {
                                    cdfAuthenticationRequestBody.UnlockMethod = 1;

                                    // The address comes from the first wearable registered for the
                                    // current user and app, not from this.Device. With no
                                    // wearable, GearBluetoothAddress is left unset.
                                    var gearDevice = ((await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).FirstOrDefault(x => x.Configuration.DeviceType == DeviceType.Wearable));
                                    if (gearDevice != null)
                                    {
                                        // The address is formatted as uppercase hexadecimal
                                        // without separators by the "X" format.
                                        cdfAuthenticationRequestBody.GearBluetoothAddress = gearDevice.Configuration.BluetoothAddress.ToString("X");
                                    }
                                }
                                break;

                            case Identity.AuthenticationKind.SilentBioemtrics:
                                {
                                    cdfAuthenticationRequestBody.UnlockMethod = 2;
                                }
                                break;
                        }
                    }
                }
                else
                {
                    // The missing device is reported through the completion path, and null is
                    // returned.
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.NoRegisteredDevice);
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return cdfAuthenticationRequestBody;
        }

        /// <summary>
        /// Builds the in-app request without the platform. It produces two fresh 32-byte nonces and
        /// an HMAC-SHA256 keyed by the decrypted auth key, plus an encrypted random session key.
        /// </summary>
        private async Task<CdfAuthenticationRequestBody> CreateInAppAuthenticationRequestBodyAsync(IBuffer svcNonc)
        {
            LogManager.Instance.Write("In");

            CdfAuthenticationRequestBody cdfAuthenticationRequestBody = null;
            try
            {
                if (this.Device != null)
                {
                    var authKey = await this.GetDecryptedAuthKey();
                    // A null key means app-service decryption failed, so DecryptionFailed is
                    // reported and null is returned.
                    if (authKey != null)
                    {
                        // Generate Nonce
                        var cdfNonce = CryptographicBuffer.GenerateRandom(32);
                        var deviceNonce = CryptographicBuffer.GenerateRandom(32);

                        // Generate ServiceAuthenticationHmac
                        var serviceAuthenticationKeyBytes = new byte[svcNonc.Length + cdfNonce.Length + deviceNonce.Length].AsBuffer();
                        // Layout for three 32-byte nonces is 96 bytes: service nonce at 0–31,
                        // device nonce at 32–63, and cdf nonce at 64–95. The order differs from
                        // the constructor's argument order below.
                        svcNonc.CopyTo(0, serviceAuthenticationKeyBytes, 0, svcNonc.Length);
                        deviceNonce.CopyTo(0, serviceAuthenticationKeyBytes, svcNonc.Length, deviceNonce.Length);
                        cdfNonce.CopyTo(0, serviceAuthenticationKeyBytes, svcNonc.Length + deviceNonce.Length, cdfNonce.Length);
                        // HMAC-SHA256 over that 96-byte buffer, keyed with the auth key.
                        var serviceAuthenticationHmac = CryptographicEngine.Sign(MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256).CreateKey(authKey), serviceAuthenticationKeyBytes);

                        // Generate encrypted session key
                        _localSessionKey = CryptographicBuffer.GenerateRandom(32).ToArray();
                        // The manager is keyed with the auth key, so the peer holding the same key
                        // can recover _localSessionKey from encryptedSessionKey.
                        _sessionKeyManager = SessionKeyManager.Create(authKey.ToArray());

                        var encryptedSessionKey = _sessionKeyManager.EncryptData(_localSessionKey);

                        // Argument order is service nonce, cdf nonce, device nonce, HMAC,
                        // encrypted session key. This matches the Unlock builder, which puts the
                        // platform's session nonce in the second slot.
                        cdfAuthenticationRequestBody = new CdfAuthenticationRequestBody(svcNonc.ToArray(), cdfNonce.ToArray(), deviceNonce.ToArray(), serviceAuthenticationHmac.ToArray(), encryptedSessionKey);
                        // Kept so the non-Unlock branch of VerifyAuthenticationAsync can recompute
                        // the expected session HMAC over deviceHmac followed by this nonce.
                        _nonceSk = cdfNonce.ToArray();
                    }
                    else
                    {
                        this.OnAuthenticationCompleted(CompanionDeviceErrorCode.DecryptionFailed);
                    }
                }
                else
                {
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.NoRegisteredDevice);
                }

                // Logged on the failure branches too, since it runs after either outcome.
                LogManager.Instance.Write("Authentication Started");
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return cdfAuthenticationRequestBody;
        }

        /// <summary>
        /// Starts platform authentication for the device's CDF id using svcNonc. Only the Started
        /// status produces a body; its nonces and HMAC come from the platform result rather than
        /// from local generation.
        /// </summary>
        private async Task<CdfAuthenticationRequestBody> CreateCdfAuthenticationRequestBodyAsync(IBuffer svcNonc)
        {
            CdfAuthenticationRequestBody authenticationRequestBody = null;

            try
            {
                // Stored in the field so VerifyAuthenticationAsync can call
                // FinishAuthenticationAsync on the same authentication later.
                _cdfAuthenticationResult = await SecondaryAuthenticationFactorAuthentication.StartAuthenticationAsync(this.Device.CdfDeviceId, svcNonc);

                LogManager.Instance.Write("Status : " + _cdfAuthenticationResult.Status.ToString());
                switch (_cdfAuthenticationResult.Status)
                {
                    case SecondaryAuthenticationFactorAuthenticationStatus.Started:
                        {
                            var authKey = await this.GetDecryptedAuthKey();

                            // Generate encrypted session key
                            _localSessionKey = CryptographicBuffer.GenerateRandom(32).ToArray();
                            _sessionKeyManager = SessionKeyManager.Create(authKey.ToArray());

                            var encryptedSessionKey = _sessionKeyManager.EncryptData(_localSessionKey);

                            // Create authentication request body
                            authenticationRequestBody = new CdfAuthenticationRequestBody(svcNonc.ToArray(),
                                                                                         _cdfAuthenticationResult.Authentication.SessionNonce.ToArray(),
                                                                                         _cdfAuthenticationResult.Authentication.DeviceNonce.ToArray(),
                                                                                         _cdfAuthenticationResult.Authentication.ServiceAuthenticationHmac.ToArray(),
                                                                                         encryptedSessionKey);
                        }
                        break;

                    // A policy block shows DisabledByPolicy, and every other non-Started status
                    // shows UnauthorizedUser. Either message is shown only when the device has a
                    // non-empty friendly name, and null is returned.
                    case SecondaryAuthenticationFactorAuthenticationStatus.InvalidAuthenticationStage:
                        {
                            var displayName = this.Device.DeviceFriendlyName;
                            if (!string.IsNullOrEmpty(displayName))
                            {
                                await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(displayName, SecondaryAuthenticationFactorAuthenticationMessage.DisabledByPolicy);
                            }
                        }
                        break;

                    default:
                        {
                            var displayName = this.Device.DeviceFriendlyName;
                            if (!string.IsNullOrEmpty(displayName))
                            {
                                await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(displayName, SecondaryAuthenticationFactorAuthenticationMessage.UnauthorizedUser);
                            }
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return authenticationRequestBody;
        }

        /// <summary>
        /// Starts at Unknown, which is returned whenever no branch sets a result, including on
        /// exceptions. Unlock delegates the check to the platform; other kinds recompute an HMAC
        /// locally.
        /// </summary>
        private async Task<CompanionDeviceErrorCode> VerifyAuthenticationAsync(IBuffer deviceHmac, IBuffer sessionHmac)
        {
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.Unknown;

            try
            {
                // The common session key is derived only when both the remote and the local key
                // are present. Otherwise the session key manager is left as it was.
                if ((this._remoteSessionKey != null) && (this._localSessionKey != null))
                {
                    // Create common session key
                    this._sessionKeyManager?.CreateSessionKey(this._remoteSessionKey, this._localSessionKey);
                }

                if (this.AuthenticationKind == AuthenticationKind.Unlock)
                {
                    // Check CDF Authentication Status
                    if (this._cdfAuthenticationResult != null)
                    {
                        // The platform checks both HMACs against the authentication it started.
                        // Any status other than the three mapped ones leaves Unknown.
                        var finishAuthenticationStatus = await this._cdfAuthenticationResult.Authentication.FinishAuthenticationAsync(deviceHmac, sessionHmac);

                        LogManager.Instance.Write("Authentication Finished!");
                        switch (finishAuthenticationStatus)
                        {
                            case SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed:
                                errorCode = CompanionDeviceErrorCode.Success;
                                break;

                            case SecondaryAuthenticationFactorFinishAuthenticationStatus.NonceExpired:
                                errorCode = CompanionDeviceErrorCode.NonceExpired;
                                break;

                            case SecondaryAuthenticationFactorFinishAuthenticationStatus.Failed:
                                errorCode = CompanionDeviceErrorCode.AuthenticationFailed;
                                break;
                        }
                    }
                }
                else
                {
                    //(DPAPI)
                    if (this._nonceSk != null)
                    {
                        LogManager.Instance.Write("DPAPI Authentication");

                        // With a 32-byte deviceHmac, the buffer is 64 bytes: deviceHmac at 0–31
                        // and the stored cdf nonce at 32–63.
                        IBuffer buffer = new byte[deviceHmac.Length + this._nonceSk.Length].AsBuffer();
                        deviceHmac.CopyTo(0, buffer, 0, deviceHmac.Length);
                        _nonceSk.CopyTo(0, buffer, deviceHmac.Length, _nonceSk.Length);

                        var hmac = MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256);
                        var authKey = await this.GetDecryptedAuthKey();
                        var bufferHash = CryptographicEngine.Sign(hmac.CreateKey(authKey), buffer);

                        // Compare is true only when both buffers have equal length and equal
                        // bytes. Any mismatch fails the authentication.
                        if (CryptographicBuffer.Compare(bufferHash, sessionHmac))
                        {
                            errorCode = CompanionDeviceErrorCode.Success;
                        }
                        else
                        {
                            // Fail
                            LogManager.Instance.Write("DPAPI Authentication Failed");
                            errorCode = CompanionDeviceErrorCode.AuthenticationFailed;
                        }

                        buffer = null;
                        hmac = null;
                    }
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return errorCode;
        }

        /// <summary>
        /// 암호화된 Key를 UWP Process 에서 복호화 시도
        /// App Background Process에서 복호화 시도 실패시 Foreground Process에 복호화 요청하여, 복호화 된 데이터를 받아서 Foreground Process에서 재암호화(DPAPI) 처리
        /// </summary>
        /// <returns></returns>
        private async Task<IBuffer> GetDecryptedAuthKey()
        {
            // Returns null when there is no device or when app-service decryption yields nothing.
            // A key not yet under DPAPI is migrated once, so later calls take the DPAPI branch.
            IBuffer authKey = null;

            if (this.Device != null)
            {
                if (this.Device.Configuration.IsDpapiData == false)
                {
                    byte[] decryptData = null;

                    var appService = AuthenticationAppService.Create();
                    {
                        decryptData = await appService.RequestDecryptData(this.Device.Configuration.AuthKey);
                    }

                    if (decryptData != null)
                    {
                        // "LOCAL=user" protects the key for the current user on this machine.
                        var dataProtectionProvider = new DataProtectionProvider("LOCAL=user");
                        
                        var protectedAuthKey = await dataProtectionProvider.ProtectAsync(decryptData.AsBuffer());

                        // The protected bytes and the flag are set together before saving, so the
                        // persisted configuration never marks plaintext as DPAPI data.
                        this.Device.Configuration.AuthKey = protectedAuthKey.ToArray();
                        this.Device.Configuration.IsDpapiData = true;

                        await this.UpdateCompanionConfigDataAsync(this.Device.Configuration);

                        // The caller receives the plaintext key, not the re-protected bytes.
                        authKey = decryptData.AsBuffer();
                    }

                    decryptData = null;
                }
                else
                {
                    LogManager.Instance.Write("DPAPI Authentication");

                    // UWP - DPAPI 처리
                    var dataProtectionProvider = new DataProtectionProvider("LOCAL=user");
                    // Unprotects the stored bytes with the same "LOCAL=user" descriptor used
                    // during migration.
                    authKey = await dataProtectionProvider.UnprotectAsync(this.Device.Configuration.AuthKey.AsBuffer());
                }
            }

            return authKey;
        }

        /// <summary>
        /// Persists configData for this.Device in one of two stores. In-app devices live in local
        /// settings; others are updated through platform registration. Nothing happens when Device
        /// or configData is null.
        /// </summary>
        private async Task UpdateCompanionConfigDataAsync(ConfigData configData)
        {
            if ((this.Device != null) && (configData != null))
            {
                if (configData.IsAppAuthentication == true)
                {
                    var appCompanionDevices = AuthenticationLocalSettings.AppCompanionDevices;
                    // Devices are matched by DeviceId. If none matches, the list is written back
                    // unchanged.
                    var device = appCompanionDevices.FirstOrDefault(x => x.DeviceId == this.Device.DeviceId);
                    if (device != null)
                    {
                        device.Configuration = configData;
                    }

                    // Reassigning the whole list to the setting is what writes the change back.
                    AuthenticationLocalSettings.AppCompanionDevices = appCompanionDevices;

                    LogManager.Instance.Write("In App Updated");
                }
                else
                {
                    // The configuration is serialized by AsBuffer and replaces the platform's
                    // stored data for this device id.
                    await SecondaryAuthenticationFactorRegistration.UpdateDeviceConfigurationDataAsync(this.Device.DeviceId, configData.AsBuffer());
                    LogManager.Instance.Write("CDF Updated");
                }
            }
        }

        /// <summary>
        /// Each helper below shows one fixed platform notification for the given device name. The
        /// retry helper passes an empty name.
        /// </summary>
        public static async Task ShowReadyToSignInMessage(string deviceName)
        {
            await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(deviceName, SecondaryAuthenticationFactorAuthenticationMessage.SwipeUpWelcome);
        }

        public static async Task ShowBluetoothIsDisabledMessage(string deviceName)
        {
            await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(deviceName, SecondaryAuthenticationFactorAuthenticationMessage.BluetoothIsDisabled);
        }

        public static async Task ShowWiFiIsDisabledMessage(string deviceName)
        {
            await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(deviceName, SecondaryAuthenticationFactorAuthenticationMessage.WiFiIsDisabled);
        }

        public static async Task ShowRetryMessage()
        {
            await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync(string.Empty, SecondaryAuthenticationFactorAuthenticationMessage.TryAgain);
        }

        /// <summary>
        /// Overwrites the friendly name that later notifications display, so Device must be
        /// non-null when this is called.
        /// </summary>
        protected async Task SetBluetoothDeviceName(HostName remoteHostName)
        {
            var bluetoothDevice = await BluetoothDevice.FromHostNameAsync(remoteHostName);
            if (bluetoothDevice != null)
            {
                this.Device.DeviceFriendlyName = bluetoothDevice.DeviceInformation.Name;
            }
        }

        /// <summary>
        /// An async void event handler, so the try/catch keeps exceptions from escaping the
        /// handler. Failures are only logged, and no authentication is sent.
        /// </summary>
        protected virtual async void AuthenticationConnection_Connected(object sender, ConnectedEventArgs e)
        {
            LogManager.Instance.Write("In");

            try
            {
                if (this.Device == null)
                {
                    // In listener mode, the remote host's display name is parsed as a hexadecimal
                    // Bluetooth address and mapped to a device id. That id is then looked up among
                    // all registered devices.
                    var bluetoothAddress = RegistrationManager.ConverHexStringToUlong(e.RemoteHostName.DisplayName);
                    var deviceId = BluetoothConnection.GetDeviceIdFromBluetoothAddress(bluetoothAddress);

                    var devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsersAndApp);
                    this.Device = devices.FirstOrDefault(x => x.DeviceId == deviceId);
                }

                if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    await this.SetBluetoothDeviceName(e.RemoteHostName);
                }

                // Runs even if the lookup found no device.
                this.SendAuthentication();
            }
            catch(Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        /// <summary>
        /// A finished DNS-SD enumeration is treated as failure: the error is reported first, and
        /// then the connection and watcher are stopped.
        /// </summary>
        protected virtual void Instance_EnumerationCompleted(object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write("DeviceId : " + e.DeviceId);

            this.OnAuthenticationCompleted(CompanionDeviceErrorCode.DnssdEnumerationFailed);
            this.StopAuthentication();
        }
    }
}
