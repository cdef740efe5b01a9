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
    public class AuthenticationManager
    {
        public static readonly string TpmKeyName = "ValnoRiaSecureData";
        public static readonly string AuthenticationServiceType = "_valnoriaauth";

        public Guid RfcommPcTriggerUuid
        { 
            get
            {
                return Guid.Parse("BD3C76F3-8572-4687-B392-0FE5BDEFE643");
            }
        }

        public Guid RfcommPhoneTriggerUuid
        {
            get
            {
                return Guid.Parse("2C6A4FD9-C020-485D-9910-78A28D885932");
            }
        }

        public static string LocalDeviceName { get; private set; } = LocalDeviceInformation.GetLocalDeviceName();
        public static string LocalDeviceId { get; private set; } = GetLocalDeviceId();

        public event TypedEventHandler<AuthenticationManager, AuthenticationCompletedEventArgs> AuthenticationCompleted = null;

        public CompanionDeviceInfo Device { get; protected set; } = null;
        public ValnoRiaConnectionType ValnoRiaConnectionType { get; protected set; }
        public AuthenticationKind AuthenticationKind { get; protected set; }
        public bool IsPhoneTrigger { get; protected set; }

        protected AuthenticationConnection _authenticationConnection = null;
        private byte[] _localSessionKey = null;
        private byte[] _remoteSessionKey = null;
        private byte[] _nonceSk = null;
        private SecondaryAuthenticationFactorAuthenticationResult _cdfAuthenticationResult = null;
        private SessionKeyManager _sessionKeyManager = null;
        private ThreadPoolTimer _usbUdpSearchingTimer = null;

        public static AuthenticationManager CreateListener()
        {
            // The listener starts with no device. The device is resolved from the remote Bluetooth
            // address when a connection arrives.
            var manager = AuthenticationManager.Create(null, AuthenticationKind.Unlock);
            manager.IsPhoneTrigger = true;

            return manager;
        }

        public static async Task<AuthenticationManager> CreateAsync(string deviceId, AuthenticationKind authenticationKind)
        {
            var devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsersAndApp);
            // If the ID is not among the companion devices, device is null. StartAuthentication
            // then does nothing for this manager.
            var device = devices.FirstOrDefault(x => x.DeviceId == deviceId); 

            return AuthenticationManager.Create(device, authenticationKind);
        }

        public static AuthenticationManager Create(CompanionDeviceInfo device, AuthenticationKind authenticationKind)
        {
            var manager = new AuthenticationManager();
            manager.ValnoRiaConnectionType = ValnoRiaSettings.ValnoRiaConnectionType;

            if (device != null)
            {
                LogManager.Instance.Write("Device ID : " + device.DeviceId);

                // Wearables always connect over Bluetooth, whatever transport the settings select.
                if (device.Configuration.DeviceType == DeviceType.Wearable)
                {
                    manager.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
                }

                manager.Device = device;
            }

            manager.AuthenticationKind = authenticationKind;

            return manager;
        }

        protected AuthenticationManager()
        {
        }

        protected AuthenticationConnection CreateAuthenticationConnection()
        {
            var connection = new AuthenticationConnection();

            connection.Received += AuthenticationConnection_Received;
            connection.Connected += AuthenticationConnection_Connected;
            connection.Disconnected += AuthenticationConnection_Disconnected;

            return connection;
        }

        public void StartAuthentication()
        {
            LogManager.Instance.Write("In");

            if (this.Device != null)
            {
                _authenticationConnection = this.CreateAuthenticationConnection();

                if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    this.ConnectBluetooth(this.Device.Configuration.BluetoothAddress);
                }
                else if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    this.ConnectUsb(this.Device.DeviceId);
                }
                else
                {
                    this.ConnectWiFi(this.Device.DeviceId);
                }
            }
        }

        public async void StartListen()
        {
            _authenticationConnection = this.CreateAuthenticationConnection();
            // The incoming RFCOMM service name is the phone-trigger UUID in braces, which is the
            // form the connection expects.
            await _authenticationConnection.ListenBluetoothAsync("{" + this.RfcommPhoneTriggerUuid.ToString() + "}");
        }

        public void StopListen()
        {
            if (_authenticationConnection != null)
            {
                _authenticationConnection.StopListen();

                this.StopAuthentication();
            }
        }

        public void StopAuthentication()
        {
            LogManager.Instance.Write("In");

            // In phone-trigger mode the handlers stay attached and the field is kept. This lets
            // the listener connection keep raising events for later incoming connections.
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
            // Runs in both modes, so any pending USB fallback timer is cancelled as well.
            this.StopUdpWatcher();
        }

        public async void SendAuthentication()
        {
            LogManager.Instance.Write("In");

            try
            {
                RequestPacket requestPacket = null;
                var body = await this.CreateAuthenticationRequestBodyAsync();

                if (body != null)
                {
                    var deviceId = GetLocalDeviceId();
                    requestPacket = new RequestPacket(TagType.Cdf, SubTagType.AuthenticationRequest, "AuthCDF", body, deviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName, 11);
                    this.SendPacket(requestPacket.ToCommandBytes());
                }
                else
                {
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.SendPacketIsNull);
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        private async Task<HostName> GetBluetoothHostName(ulong bluetoothAddress)
        {
            HostName hostName = null;

            var deviceInformation = await BluetoothConnection.GetBluetoothDeviceInformation(bluetoothAddress);
            if (deviceInformation != null)
            {
                // A paired device whose object cannot be opened is reported as access denied. An
                // address with no device information is reported as not paired, and both cases
                // return a null host name.
                var bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInformation.Id);
                if (bluetoothDevice != null)
                {
                    hostName = bluetoothDevice.HostName;
                    this.Device.DeviceFriendlyName = bluetoothDevice.Name;
                }
                else
                {
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothAccessDenied);
                }
            }
            else
            {
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothNotPaired);
            }

            return hostName;
        }

        private void OnAuthenticationCompleted(CompanionDeviceErrorCode errorCode)
        {
            LogManager.Instance.Write("Error Code : " + errorCode.ToString());

            this.AuthenticationCompleted?.Invoke(this, new AuthenticationCompletedEventArgs(this.Device, errorCode));
        }

        private async Task<CdfAuthenticationRequestBody> CreateAuthenticationRequestBodyAsync()
        {
            LogManager.Instance.Write("In");

            CdfAuthenticationRequestBody cdfAuthenticationRequestBody = null;
            try
            {
                if (this.Device != null)
                {
                    // A fresh 32-byte random value is passed on as the service nonce. For unlock
                    // it goes to Windows StartAuthenticationAsync, and for in-app it is the first
                    // part of the HMAC input.
                    var cdfNonce = CryptographicBuffer.GenerateRandom(32);

                    if (this.AuthenticationKind == Identity.AuthenticationKind.Unlock)
                    {
                        cdfAuthenticationRequestBody = await this.CreateCdfAuthenticationRequestBodyAsync(cdfNonce);
                    }
                    else
                    {
                        cdfAuthenticationRequestBody = await this.CreateInAppAuthenticationRequestBodyAsync(cdfNonce);
                    }

                    // Flags are set only on a successfully built body. A null body is returned
                    // unchanged, and SendAuthentication then reports SendPacketIsNull.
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
                                    if (this.Device.Configuration.DeviceType == DeviceType.Wearable)
                                    {
                                        cdfAuthenticationRequestBody.IsForUnlock = true;
                                    }
                                }
                                break;

                            case Identity.AuthenticationKind.SilentPhone:
                                {
                                    cdfAuthenticationRequestBody.UnlockMethod = 1;

                                    // For silent phone unlock, the address of the first wearable
                                    // registered for this user is attached as uppercase hex with
                                    // no separators. If no wearable is registered, the field is
                                    // left unset.
                                    var gearDevice = ((await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).FirstOrDefault(x => x.Configuration.DeviceType == DeviceType.Wearable));
                                    if (gearDevice != null)
                                    {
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
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.NoRegisteredDevice);
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return cdfAuthenticationRequestBody;
        }

        private async Task<CdfAuthenticationRequestBody> CreateInAppAuthenticationRequestBodyAsync(IBuffer svcNonc)
        {
            LogManager.Instance.Write("In");

            CdfAuthenticationRequestBody cdfAuthenticationRequestBody = null;
            try
            {
                if (this.Device != null)
                {
                    var authKey = await this.GetDecryptedAuthKey();
                    if (authKey != null)
                    {
                        // Generate Nonce
                        var cdfNonce = CryptographicBuffer.GenerateRandom(32);
                        var deviceNonce = CryptographicBuffer.GenerateRandom(32);

                        // Generate ServiceAuthenticationHmac
                        var serviceAuthenticationKeyBytes = new byte[svcNonc.Length + cdfNonce.Length + deviceNonce.Length].AsBuffer();
                        svcNonc.CopyTo(0, serviceAuthenticationKeyBytes, 0, svcNonc.Length);
                        // The device nonce goes before the CDF nonce, although cdfNonce was
                        // generated first. The companion must rebuild the buffer as svcNonce |
                        // deviceNonce | cdfNonce to get the same HMAC. With three 32-byte nonces
                        // the buffer is 96 bytes, and the CDF nonce starts at offset 64.
                        deviceNonce.CopyTo(0, serviceAuthenticationKeyBytes, svcNonc.Length, deviceNonce.Length);
                        cdfNonce.CopyTo(0, serviceAuthenticationKeyBytes, svcNonc.Length + deviceNonce.Length, cdfNonce.Length);
                        var serviceAuthenticationHmac = CryptographicEngine.Sign(MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256).CreateKey(authKey), serviceAuthenticationKeyBytes);

                        // Generate encrypted session key
                        _localSessionKey = CryptographicBuffer.GenerateRandom(32).ToArray();
                        _sessionKeyManager = SessionKeyManager.Create(authKey.ToArray());

                        var encryptedSessionKey = _sessionKeyManager.EncryptData(_localSessionKey);

                        cdfAuthenticationRequestBody = new CdfAuthenticationRequestBody(svcNonc.ToArray(), cdfNonce.ToArray(), deviceNonce.ToArray(), serviceAuthenticationHmac.ToArray(), encryptedSessionKey);
                        // The CDF nonce is kept, not the device nonce. The in-app check later
                        // appends this value to the returned device HMAC, so both sides must agree
                        // on which nonce it is.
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

                LogManager.Instance.Write("Authentication Started");
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            return cdfAuthenticationRequestBody;
        }

        private async Task<CdfAuthenticationRequestBody> CreateCdfAuthenticationRequestBodyAsync(IBuffer svcNonc)
        {
            CdfAuthenticationRequestBody authenticationRequestBody = null;

            try
            {
                // StartAuthenticationAsync must report Started before the session nonce, device
                // nonce and service HMAC from Windows can be used. Any other status leaves the
                // body null.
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

                    // This status is surfaced to the user as a policy message, but only when a
                    // friendly name is known.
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

        private async Task<CompanionDeviceErrorCode> VerifyAuthenticationAsync(IBuffer deviceHmac, IBuffer sessionHmac)
        {
            CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.Unknown;

            try
            {
                // The shared session key is derived only when both halves exist. The remote half
                // exists only after the companion returned an encrypted session key that was
                // decrypted here.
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
                        // Completed, NonceExpired and Failed map to codes. Any other finish status
                        // leaves the result at Unknown.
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

                        // The buffer is the device HMAC followed by the saved CDF nonce. A 32-byte
                        // HMAC-SHA256 value plus the 32-byte nonce gives 64 bytes, which are
                        // signed with the auth key and compared against the session HMAC.
                        IBuffer buffer = new byte[deviceHmac.Length + this._nonceSk.Length].AsBuffer();
                        deviceHmac.CopyTo(0, buffer, 0, deviceHmac.Length);
                        _nonceSk.CopyTo(0, buffer, deviceHmac.Length, _nonceSk.Length);

                        var hmac = MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256);
                        var authKey = await this.GetDecryptedAuthKey();
                        var bufferHash = CryptographicEngine.Sign(hmac.CreateKey(authKey), buffer);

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
            IBuffer authKey = null;

            if (this.Device != null)
            {
                // A key that is not yet DPAPI data must be decrypted through the app service
                // first. It is then re-protected with DPAPI and saved, so later calls take the
                // direct unprotect path.
                if (this.Device.Configuration.IsDpapiData == false)
                {
                    byte[] decryptData = null;

                    using (var appService = AuthenticationAppService.Create())
                    {
                        decryptData = await appService.RequestDecryptData(this.Device.Configuration.AuthKey);
                    }

                    if (decryptData != null)
                    {
                        // "LOCAL=user" ties the protection to the current user on this machine.
                        // The stored key cannot be unprotected by another user or on another PC.
                        var dataProtectionProvider = new DataProtectionProvider("LOCAL=user");
                        
                        var protectedAuthKey = await dataProtectionProvider.ProtectAsync(decryptData.AsBuffer());

                        // The configuration is switched to the DPAPI form before it is persisted.
                        // If the persist throws, the in-memory device still holds the protected
                        // key and the flag.
                        this.Device.Configuration.AuthKey = protectedAuthKey.ToArray();
                        this.Device.Configuration.IsDpapiData = true;

                        await this.UpdateCompanionConfigDataAsync(this.Device.Configuration);

                        // The caller gets the plain bytes from the app service, not the freshly
                        // protected copy.
                        authKey = decryptData.AsBuffer();
                    }

                    decryptData = null;
                }
                else
                {
                    LogManager.Instance.Write("DPAPI Authentication");

                    // UWP - DPAPI 처리
                    var dataProtectionProvider = new DataProtectionProvider("LOCAL=user");
                    authKey = await dataProtectionProvider.UnprotectAsync(this.Device.Configuration.AuthKey.AsBuffer());
                }
            }

            return authKey;
        }

        private async Task UpdateCompanionConfigDataAsync(ConfigData configData)
        {
            if ((this.Device != null) && (configData != null))
            {
                // App-only devices live in local settings and are written back as a whole list.
                // CDF-registered devices are updated through the Windows secondary-factor
                // registration store instead.
                if (configData.IsAppAuthentication == true)
                {
                    var appCompanionDevices = AuthenticationLocalSettings.AppCompanionDevices;
                    var device = appCompanionDevices.FirstOrDefault(x => x.DeviceId == this.Device.DeviceId);
                    if (device != null)
                    {
                        device.Configuration = configData;
                    }

                    // The list is reassigned even when no entry matched, so the setting is
                    // rewritten unchanged in that case.
                    AuthenticationLocalSettings.AppCompanionDevices = appCompanionDevices;

                    LogManager.Instance.Write("In App Updated");
                }
                else
                {
                    await SecondaryAuthenticationFactorRegistration.UpdateDeviceConfigurationDataAsync(this.Device.DeviceId, configData.AsBuffer());
                    LogManager.Instance.Write("CDF Updated");
                }
            }
        }

        protected async void SendPacket(byte[] commandBytes)
        {
            await this.SendPacketAsync(commandBytes);
        }

        protected async Task SendPacketAsync(byte[] commandBytes)
        {
            if (commandBytes != null)
            {
                if (_authenticationConnection != null)
                {
                    await _authenticationConnection.SendPacketAsync(commandBytes);
                }
                else
                {
                    LogManager.Instance.Write("connection is NULL.");
                }
            }
            else
            {
                LogManager.Instance.Write("Request Packet is NULL.");
                // A null packet ends the attempt. A missing connection is only logged.
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.SendPacketIsNull);
                this.StopAuthentication();
            }
        }

        public static string GetLocalDeviceId()
        {
            LogManager.Instance.Write("In");

            // If the system ID or hash call throws, this fixed value is returned as the ID.
            string localDeviceId = "FFFFFFFF";

            try
            {
                // The publisher-scoped system ID is hashed with SHA-512, and only the first 4
                // bytes are kept. BitConverter output such as "1A-2B-3C-4D" becomes the
                // 8-character ID "1A2B3C4D".
                var systemId = SystemIdentification.GetSystemIdForPublisher();

                var Hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512).HashData(systemId.Id);
                var rawBytes = new byte[4];
                Hash.CopyTo(0, rawBytes, 0, rawBytes.Length);
                localDeviceId = BitConverter.ToString(rawBytes).Replace("-", "");
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }

            LogManager.Instance.Write("localDeviceId : " + localDeviceId);

            return localDeviceId;

        }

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

        protected async Task SetBluetoothDeviceName(HostName remoteHostName)
        {
            var bluetoothDevice = await BluetoothDevice.FromHostNameAsync(remoteHostName);
            if (bluetoothDevice != null)
            {
                this.Device.DeviceFriendlyName = bluetoothDevice.DeviceInformation.Name;
            }
        }

        protected virtual async void AuthenticationConnection_Connected(object sender, ConnectedEventArgs e)
        {
            LogManager.Instance.Write("In");

            try
            {
                // A listener-created manager has no device yet. It is looked up by the remote
                // RFCOMM host name converted to a Bluetooth address, and it stays null if that
                // address is not registered.
                if (this.Device == null)
                {
                    var bluetoothAddress = RegistrationManager.ConverHexStringToUlong(e.RemoteHostName.DisplayName);
                    var deviceId = BluetoothConnection.GetDeviceIdFromBluetoothAddress(bluetoothAddress);

                    var devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.AllUsersAndApp);
                    this.Device = devices.FirstOrDefault(x => x.DeviceId == deviceId);
                }

                if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    await this.SetBluetoothDeviceName(e.RemoteHostName);
                }

                // The request is sent only after the transport reports Connected, never directly
                // from StartAuthentication.
                this.SendAuthentication();
            }
            catch(Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        protected virtual void AuthenticationConnection_Disconnected(object sender, DisconnectedEventArgs e)
        {
            LogManager.Instance.Write("In");

            // Every disconnect ends the attempt with exactly one completion code, followed by
            // StopAuthentication.
            if (e.Reason == DisconnectionReason.AccessDenied)
            {
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothAccessDenied);
            }
            else if (e.Reason == DisconnectionReason.Unpaired)
            {
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothUnpaired);
            }
            else if (e.Reason == DisconnectionReason.NotPaired)
            {
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothNotPaired);
            }
            else
            {
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothDisconnected);
            }

            this.StopAuthentication();
        }

        protected virtual async void AuthenticationConnection_Received(object sender, ReceivedEventArgs e)
        {
            try
            {
                var response = new ResponsePacket(e.ReceivedData);
                LogManager.Instance.Write(string.Format("AuthenticationStatus : {0}, Tag : {1}, Sub Tag : {2}, Version : {3}", response.StatusCode, response.Tag, response.SubTag, response.Version));

                // Packets with another tag are ignored without completing. A CDF packet that is
                // not an authentication response also returns early.
                if (response.Tag == TagType.Cdf)
                {
                    CompanionDeviceErrorCode verifyResult = CompanionDeviceErrorCode.Unknown;
                    if (response.SubTag == SubTagType.AuthenticationResponse)
                    {
                        var cdfResponse = new CdfAuthenticationResponseBody(response.Body);
                        LogManager.Instance.Write("AuthenticationResponse ErrorCode : " + cdfResponse.ErrorCode);
                        switch (cdfResponse.ErrorCode)
                        {
                            case CdfAuthenticationResultType.OK:
                                {
                                    // For a phone, the name sent in the response is preferred over
                                    // the local friendly name when storing the display name.
                                    if (this.Device.Configuration.DeviceType == DeviceType.Phone)
                                    {
                                        if (!string.IsNullOrEmpty(response.DeviceName))
                                        {
                                            ValnoRiaSettings.PhoneDeviceName = response.DeviceName;
                                        }
                                        else if (!string.IsNullOrEmpty(this.Device.DeviceFriendlyName))
                                        {
                                            ValnoRiaSettings.PhoneDeviceName = this.Device.DeviceFriendlyName;
                                        }
                                    }

                                    // A response without an encrypted session key leaves the
                                    // remote half null, so the stored authenticated device gets a
                                    // null session key.
                                    if (cdfResponse.EncryptedSessionKeyBytes != null)
                                    {
                                        this._remoteSessionKey = this._sessionKeyManager?.DecryptData(cdfResponse.EncryptedSessionKeyBytes);
                                    }

                                    verifyResult = await VerifyAuthenticationAsync(cdfResponse.DkHmacBuffer, cdfResponse.SkHmacBuffer);
                                    if (verifyResult == CompanionDeviceErrorCode.Success)
                                    {
                                        byte[] sessionKey = null;

                                        // The session key is derived from the remote and local
                                        // halves, in that order.
                                        if ((_remoteSessionKey != null) && (_localSessionKey != null))
                                        {
                                            sessionKey = _sessionKeyManager?.CreateSessionKey(_remoteSessionKey, _localSessionKey);
                                        }

                                        string localBluetoothAddress = "";
                                        string remoteBluetoothAddress = "";

                                        // Over Bluetooth, the host names are normalised to
                                        // uppercase hex addresses. Over Wi-Fi or USB, they are
                                        // stored as the raw host strings.
                                        if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                                        {
                                            localBluetoothAddress = RegistrationManager.ConverHexStringToUlong(e.LocalHostName.DisplayName).ToString("X");
                                            remoteBluetoothAddress = RegistrationManager.ConverHexStringToUlong(e.RemoteHostName.DisplayName).ToString("X");
                                        }
                                        else
                                        {
                                            localBluetoothAddress = e.LocalHostName.DisplayName;
                                            remoteBluetoothAddress = e.RemoteHostName.DisplayName;
                                        }

                                        LogManager.Instance.Write("AuthenticationResponse localAddr : " + localBluetoothAddress);

                                        AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo(this.Device.DeviceId, localBluetoothAddress, remoteBluetoothAddress, sessionKey);
                                    }
                                }
                                break;

                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_HMAC_INVALID:
                                {
                                    verifyResult = CompanionDeviceErrorCode.HmacInvalid;
                                }
                                break;

                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_DEVICE_DELETED:
                                {
                                    // A deletion notice about another device ID is reported as a
                                    // wrong-device request instead of as this device being
                                    // deleted.
                                    if (response.DeviceId != this.Device.DeviceId)
                                    {
                                        verifyResult = CompanionDeviceErrorCode.RequestWrongDevice;
                                    }
                                    else
                                    {
                                        verifyResult = CompanionDeviceErrorCode.DeviceDeleted;
                                    }
                                }
                                break;

                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_DEVICE_NOT_SECURED:
                                {
                                    verifyResult = CompanionDeviceErrorCode.DeviceNotSecured;
                                }
                                break;

                            // Any unlisted companion error code is treated as a user cancel.
                            default:
                                verifyResult = CompanionDeviceErrorCode.UserCanceled;
                                break;
                        }
                    }
                    else
                    {
                        return;
                    }

                    // Every authentication response, successful or not, completes the attempt and
                    // tears down the connection.
                    this.OnAuthenticationCompleted(verifyResult);
                    this.StopAuthentication();
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception);
            }
        }

        protected virtual void Instance_EnumerationCompleted(object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write("DeviceId : " + e.DeviceId);

            this.OnAuthenticationCompleted(CompanionDeviceErrorCode.DnssdEnumerationFailed);
            this.StopAuthentication();
        }

        protected virtual async void Instance_DeviceFound(object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write("DeviceId : " + e?.DeviceId);

            try
            {
                // The watcher is stopped first, so only the first discovery for this device
                // triggers a connection attempt.
                this.StopUdpWatcher();

                if ((this.Device != null) && (e != null))
                {
                    this.Device.DeviceFriendlyName = e.DeviceName;
                    // A reconnect happens only when no connection is already up. This keeps a
                    // found event from replacing a live session.
                    if ((this._authenticationConnection != null) && (this._authenticationConnection.IsConnected == false))
                    {
                        this._authenticationConnection.Dispose();

                        if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                        {
                            // Over USB the peer is always reached on loopback, using the
                            // discovered port. Over Wi-Fi the discovered remote address is used.
                            ValnoRiaSettings.AuthenticationPortNumber = e.PortNumber;
                            await Task.Delay(100);
                            ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                            this._authenticationConnection?.Connect(new HostName("127.0.0.1"), e.PortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
                        }
                        else
                        {
                            ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                            this._authenticationConnection?.Connect(new HostName(e.RemoteAddress), e.PortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        protected async void ConnectBluetooth(ulong bluetoothAddress)
        {
            LogManager.Instance.Write("bluetoothAddress : " + bluetoothAddress.ToString());

            try
            {
                var hostName = await this.GetBluetoothHostName(bluetoothAddress);
                if (hostName != null)
                {
                    var serviceName = "{" + this.RfcommPcTriggerUuid.ToString() + "}";
                    LogManager.Instance.Write(string.Format("hostName : {0}", hostName));

                    // The Bluetooth service name is the braced PC-trigger UUID, and the socket
                    // requires Bluetooth encryption with authentication. The listener instead uses
                    // the phone-trigger UUID.
                    this._authenticationConnection.Connect(hostName, serviceName, SocketProtectionLevel.BluetoothEncryptionWithAuthentication, false);
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        protected void ConnectWiFi(string deviceId)
        {
            LogManager.Instance.Write("deviceId : " + deviceId);

            try
            {
                this.StartUdpWatcher(deviceId, string.Empty);
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        protected void ConnectUsb(string deviceId)
        {
            LogManager.Instance.Write("deviceId : " + deviceId);

            try
            {
                this.StartUdpWatcher(deviceId, "127.0.0.1");
                this.StartUsbUdpSearchingTimer();
            }
            catch (Exception exception)
            {
                LogManager.Instance.WriteException(exception);
            }
        }

        protected void StartUdpWatcher(string deviceId, string targetIp)
        {
            LogManager.Instance.Write("deviceId : " + deviceId + "targetIp : " + targetIp);

            UdpConnection.Instance.DeviceFound += Instance_DeviceFound;
            // The watcher targets a single device ID. An empty target IP is used for Wi-Fi, and
            // loopback is used for USB.
            UdpConnection.Instance.StartSpecificDeviceWatcher(deviceId, targetIp, 2, 10);
        }

        protected void StopUdpWatcher()
        {
            // Without a device there is no watcher ID to stop, so the DeviceFound handler also
            // stays attached in that case.
            if (this.Device != null)
            {
                UdpConnection.Instance.StopSpecificDeviceWatcher(this.Device.DeviceId);
                UdpConnection.Instance.DeviceFound -= Instance_DeviceFound;
            }

            this.StopUsbUdpSearchingTimer();
        }

        /// <summary>
        /// USB로 연결 시도 후, UDP 로 검색이 안될 경우, Port_1에서 막혀있을 경우를 대비하여
        /// 1초 뒤에 바로 Port_1로 접속을 시도한다.
        /// </summary>
        private void StartUsbUdpSearchingTimer()
        {
            LogManager.Instance.Write("In");
            // Any previous timer is cancelled first, so only one fallback connect can be pending.
            this.StopUsbUdpSearchingTimer();

            _usbUdpSearchingTimer = ThreadPoolTimer.CreateTimer(async (e) =>
            {
                LogManager.Instance.Write("TimeOut");
                                
                // If discovery has not answered within one second, the fixed authentication and
                // notification ports are used on loopback.
                ValnoRiaSettings.AuthenticationPortNumber = 45921;
                await Task.Delay(100);
                ValnoRiaSettings.NotificationPortNumber = 45922;

                var hostName = new HostName("127.0.0.1");
                // This runs on a thread-pool thread. It can race with Instance_DeviceFound, and
                // StopUdpWatcher is what cancels this timer once discovery succeeds.
                _authenticationConnection.Connect(hostName, ValnoRiaSettings.AuthenticationPortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
            }, TimeSpan.FromSeconds(1));
        }

        private void StopUsbUdpSearchingTimer()
        {
            LogManager.Instance.Write("In");
            if (_usbUdpSearchingTimer != null)
            {
                _usbUdpSearchingTimer.Cancel();
                _usbUdpSearchingTimer = null;
            }
        }
    }
}
