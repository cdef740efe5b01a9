/*
 * Runs one authentication attempt with a registered companion device and reports the outcome
 * through the AuthenticationCompleted event. StartAuthentication builds a connection and picks a
 * transport from ValnoRiaConnectionType: a Bluetooth RFCOMM connect, UDP discovery pinned to the
 * loopback address with a timed fallback for USB, or UDP discovery for anything else. Discovery
 * results arrive in Instance_DeviceFound, which opens the socket. Incoming data arrives in
 * AuthenticationConnection_Received, which parses the authentication response, checks it, derives
 * the session key and stores the authenticated device in settings. Failures and success both go
 * out through OnAuthenticationCompleted with an error code, and most terminal paths then call
 * StopAuthentication.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.System;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Connection;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Bluetooth;
using Quavilor.ValnoRia.Connection.Udp;

using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography.DataProtection;
using Windows.System.Profile;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Version;
using Quavilor.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// NOTE    : 인증 클래스.
    /// </summary>
    public partial class AuthenticationManager
    {
        //------------------------------------------------------------------------------
        #region Field

        #region Constant

        public static readonly string TpmKeyName = "ValnoRiaSecureData";

        public static readonly string AuthenticationServiceType = "_valnoriaauth";

        /// <summary>
        /// Service UUID this side connects to in ConnectBluetooth. It is parsed again on every read
        /// and wrapped in braces there to form the RFCOMM service id string.
        /// </summary>
        public Guid RfcommPcTriggerUuid
        {
            get { return Guid.Parse("BD3C76F3-8572-4687-B392-0FE5BDEFE643"); }
        }

        /// <summary>
        /// Service UUID passed to ListenBluetoothAsync in StartListen, in the same braced form, for
        /// incoming Bluetooth connections.
        /// </summary>
        public Guid RfcommPhoneTriggerUuid
        {
            get { return Guid.Parse("2C6A4FD9-C020-485D-9910-78A28D885932"); }
        }

        #endregion Constant

        /// <summary>
        /// Replaced by a fresh instance on each StartAuthentication or StartListen call.
        /// CreateAuthenticationConnection wires that instance's events back to this object.
        /// SendPacketAsync only logs when this is null.
        /// </summary>
        protected AuthenticationConnection _authenticationConnection;
        /// <summary>
        /// One half of the session key. It is combined with _remoteSessionKey after a successful
        /// response, and if either half is null the stored session key is null.
        /// </summary>
        private byte[] _localSessionKey;
        /// <summary>
        /// This is set only from a successful response, after decryption with _sessionKeyManager.
        /// </summary>
        private byte[] _remoteSessionKey;
        private byte[] _nonceSk;
        private SessionCipher _sessionCipher;
        /// <summary>
        /// Pending USB fallback timer. StartUsbUdpSearchingTimer cancels any earlier one before
        /// creating a new one, so at most one is pending. StopUdpWatcher cancels it whenever
        /// discovery stops.
        /// </summary>
        private ThreadPoolTimer _usbUdpSearchingTimer;

        #endregion Field


        //------------------------------------------------------------------------------
        #region Property

        public CompanionDeviceInfo Device { get; protected set; }

        /// <summary>
        /// Chooses the transport in StartAuthentication. It also decides how addresses are
        /// formatted and how an Unpaired disconnect is reported.
        /// </summary>
        public ValnoRiaConnectionType ValnoRiaConnectionType { get; protected set; }

        public AuthenticationKind AuthenticationKind { get; protected set; }

        /// <summary>
        /// Evaluated once, when the type is first used.
        /// </summary>
        public static string LocalDeviceName { get; private set; } = LocalDeviceInformation.GetLocalDeviceName();

        /// <summary>
        /// Cached once at type initialization. SendAuthentication calls GetLocalDeviceId again
        /// instead of reading this property.
        /// </summary>
        public static string LocalDeviceId { get; private set; } = GetLocalDeviceId();

        #endregion Property


        //------------------------------------------------------------------------------
        #region Event

        /// <summary>
        /// Event raised when completed authentication.
        /// </summary>
        public event TypedEventHandler<AuthenticationManager, AuthenticationCompletedEventArgs> AuthenticationCompleted;

        #endregion Event


        //------------------------------------------------------------------------------
        #region Constructor

        protected AuthenticationManager()
        {
        }

        #endregion Constructor


        //------------------------------------------------------------------------------
        #region Method : public

        #region Static Method

        /// <summary>
        /// Create an instance of Authentication class.
        /// </summary>
        /// <param name="deviceId">DeviceId</param>
        /// <param name="authenticationKind">Authentication stage</param>
        public static AuthenticationManager Create(string deviceId, AuthenticationKind authenticationKind)
        {
            // Finds the companion device with a matching id among the registered ones. When none
            // matches, FirstOrDefault yields null and that null is handed to the other overload.
            return Create(RegistrationManager.FindCompanionDevices().FirstOrDefault(x => x.DeviceId == deviceId), authenticationKind);
        }


        #endregion Static Method


        #region Instance Method

        /// <summary>
        /// Start to authentication.
        /// </summary>
        public void StartAuthentication()
        {
            LogManager.Instance.Write("In");

            // With no Device set, nothing is started and no completion event is raised.
            if (this.Device != null)
            {
                // The connection is created first, so its Received, Connected and Disconnected
                // handlers are attached before any transport starts connecting.
                this._authenticationConnection = this.CreateAuthenticationConnection();
                if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                {
                    this.ConnectBluetooth(this.Device.Configuration.BluetoothAddress);
                    return;
                }

                if (ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    this.ConnectUsb(Device.DeviceId);
                    return;
                }
                // Any connection type other than Bluetooth or Usb falls through to Wi-Fi
                // discovery.
                this.ConnectWiFi(Device.DeviceId);
            }
        }

        /// <summary>
        /// Connect with bluetooth.
        /// </summary>
        /// <param name="bluetoothAddress">ulong</param>
        protected async void ConnectBluetooth(ulong bluetoothAddress)
        {
            LogManager.Instance.Write("bluetoothAddress : " + bluetoothAddress);
            try
            {
                var hostName = await GetBluetoothHostName(bluetoothAddress);
                // A null host name means GetBluetoothHostName has already raised the matching
                // error event, so nothing more is done.
                if (hostName != null)
                {
                    string serviceId = "{" + this.RfcommPcTriggerUuid + "}";
                    LogManager.Instance.Write(string.Format("hostName : {0}", hostName));
                    // The RFCOMM connection uses Bluetooth encryption with authentication as its
                    // protection level.
                    this._authenticationConnection.Connect(hostName, serviceId, SocketProtectionLevel.BluetoothEncryptionWithAuthentication, false);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
        }

        /// <summary>
        /// Lookup happens in two steps. If no device information is found for the address, it
        /// reports BluetoothNotPaired. If the device information is found but
        /// BluetoothDevice.FromIdAsync returns null, it reports BluetoothAccessDenied. In both
        /// failure cases it returns null.
        /// </summary>
        protected virtual async Task<HostName> GetBluetoothHostName(ulong bluetoothAddress)
        {
            HostName hostName = null;
            DeviceInformation deviceInfo = await BluetoothConnection.GetBluetoothDeviceInformation(bluetoothAddress);
            if (deviceInfo != null)
            {
                BluetoothDevice bleDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);
                if (bleDevice != null)
                {
                    hostName = bleDevice.HostName;
                }
                else
                {
                    OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothAccessDenied);
                }
            }
            else
            {
                OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothNotPaired);
            }

            return hostName;
        }

        /// <summary>
        /// The single place the completion event is raised, including for Success. The event
        /// carries the current Device and the code. The null check keeps the raise from throwing
        /// when nobody has subscribed.
        /// </summary>
        private void OnAuthenticationCompleted(CompanionDeviceErrorCode errorCode)
        {
            LogManager.Instance.Write("Error Code : " + errorCode);
            if (AuthenticationCompleted != null)
            {
                AuthenticationCompleted(this, new AuthenticationCompletedEventArgs(this.Device, errorCode));
            }
        }

        /// <summary>
        /// Connect with wifi.
        /// </summary>
        /// <param name="deviceId">string</param>
        protected void ConnectWiFi(string deviceId)
        {
            // Only starts discovery. The connection itself is opened later, from
            // Instance_DeviceFound, or the attempt ends from Instance_EnumerationCompleted.
            LogManager.Instance.Write("deviceId : " + deviceId);
            try
            {
                this.StartUdpWatcher(deviceId, string.Empty);
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
        }

        protected void ConnectUsb(string deviceId)
        {
            LogManager.Instance.Write("deviceId : " + deviceId);
            try
            {
                // Discovery is aimed at the loopback address. The timer started next connects with
                // fixed ports if discovery has not stopped it within 2500 ms.
                StartUdpWatcher(deviceId, "127.0.0.1");
                StartUsbUdpSearchingTimer();
            }
            catch (Exception e)
            {
                LogManager.Instance.WriteException(e);
            }
        }

        protected void StartUdpWatcher(string deviceId, string targetIp)
        {
            LogManager.Instance.Write("deviceId : " + deviceId + ", targetIp : " + targetIp);
            // Handlers are attached to the shared UdpConnection singleton. StopUdpWatcher detaches
            // them again.
            UdpConnection.Instance.DeviceFound += this.Instance_DeviceFound;
            UdpConnection.Instance.EnumerationCompleted += this.Instance_EnumerationCompleted;
            UdpConnection.Instance.StartSpecificDeviceWatcher(deviceId, targetIp, 2, 10);
        }

        protected void StopUdpWatcher()
        {
            // Stopping the watcher and detaching the handlers are keyed on Device, while the
            // fallback timer is stopped in every case.
            if (this.Device != null)
            {
                UdpConnection.Instance.StopSpecificDeviceWatcher(this.Device.DeviceId);
                UdpConnection.Instance.DeviceFound -= this.Instance_DeviceFound;
                UdpConnection.Instance.EnumerationCompleted -= this.Instance_EnumerationCompleted;
            }

            StopUsbUdpSearchingTimer();
        }

        private void StartUsbUdpSearchingTimer()
        {
            LogManager.Instance.Write("In");
            StopUsbUdpSearchingTimer();

            // Fires once on the thread pool after 2500 ms. It writes fixed authentication and
            // notification port numbers into settings, 100 ms apart, then opens a plain socket to
            // the loopback authentication port.
            _usbUdpSearchingTimer = ThreadPoolTimer.CreateTimer(new TimerElapsedHandler(async c =>
            {
                LogManager.Instance.Write("TimeOut");
                ValnoRiaSettings.AuthenticationPortNumber = 45921;
                await Task.Delay(100);
                ValnoRiaSettings.NotificationPortNumber = 45922;
                HostName host = new HostName("127.0.0.1");
                _authenticationConnection.Connect(host, ValnoRiaSettings.AuthenticationPortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
            }), TimeSpan.FromMilliseconds(2500));
        }

        private void StopUsbUdpSearchingTimer()
        {
            LogManager.Instance.Write("In");
            // The null check and the reset make repeated stops harmless.
            if (_usbUdpSearchingTimer != null)
            {
                _usbUdpSearchingTimer.Cancel();
                _usbUdpSearchingTimer = null;
            }
        }


        /// <summary>
        /// Start listen for Bluetooth connection.
        /// </summary>
        public async void StartListen()
        {
            // Listening replaces the current connection. Incoming data then reaches the same
            // Received and Disconnected handlers as an outgoing attempt.
            this._authenticationConnection = this.CreateAuthenticationConnection();
            await this._authenticationConnection.ListenBluetoothAsync("{" + this.RfcommPhoneTriggerUuid + "}");
        }

        /// <summary>
        /// Stop listen for Bluetooth connection.
        /// </summary>
        public void StopListen()
        {
            // Ends the attempt through StopAuthentication only when a connection exists.
            if (this._authenticationConnection != null)
            {
                this._authenticationConnection.StopListen();
                this.StopAuthentication();
            }
        }

        /// <summary>
        /// Send authentication requeset.
        /// </summary>
        public async void SendAuthentication()
        {
            LogManager.Instance.Write("In");
            try
            {
                RequestPacket requestPacket = null;
                CdfAuthenticationRequestBody authenticationRequestBody = await this.CreateAuthenticationRequestBodyAsync();

                // A null request body is reported as SendPacketIsNull and nothing is sent.
                if (authenticationRequestBody != null)
                {
                    string localDeviceId = GetLocalDeviceId();
                    // The request carries the CDF tag, the AuthenticationRequest sub tag, the
                    // body, the local device id, the Bluetooth address, the device name and the PC
                    // protocol version. The reply is handled in AuthenticationConnection_Received.
                    requestPacket = new RequestPacket(TagType.Cdf, SubTagType.AuthenticationRequest, "AuthCDF", authenticationRequestBody, localDeviceId, ValnoRiaSettings.LocalBluetoothAddress, LocalDeviceName, AuthenticationVersion.Create().GetPCVersion());
                    this.SendPacket(requestPacket.ToCommandBytes());
                }
                else
                {
                    this.OnAuthenticationCompleted(CompanionDeviceErrorCode.SendPacketIsNull);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        #region Encryption




        #endregion Encryption

        /// <summary>
        /// Send command packet to device.
        /// </summary>
        /// <param name="commandBytes">Byte array of command packet.</param>
        protected async void SendPacket(byte[] commandBytes)
        {
            // Fire-and-forget wrapper around SendPacketAsync, so the caller can neither await the
            // send nor catch its exceptions.
            await this.SendPacketAsync(commandBytes);
        }

        /// <summary>
        /// Send command packet to device.
        /// </summary>
        /// <param name="commandBytes">Byte array of command packet</param>
        protected async Task SendPacketAsync(byte[] commandBytes)
        {
            // Null bytes end the attempt with SendPacketIsNull followed by StopAuthentication. A
            // missing connection is only logged and raises no event.
            if (commandBytes != null)
            {
                if (this._authenticationConnection != null)
                {
                    await this._authenticationConnection.SendPacketAsync(commandBytes);
                }
                else
                {
                    LogManager.Instance.Write("connection is NULL.");
                }
            }
            else
            {
                LogManager.Instance.Write("Request Packet is NULL.");
                this.OnAuthenticationCompleted(CompanionDeviceErrorCode.SendPacketIsNull);
                this.StopAuthentication();
            }
        }

        /// <summary>
        /// Make local device id.
        /// </summary>
        /// <returns>Local device id</returns>
        public static string GetLocalDeviceId()
        {
            LogManager.Instance.Write("In");
            // This fallback is returned if reading the publisher system id or hashing it throws.
            string localDeviceId = "FFFFFFFF";
            try
            {
                var token = SystemIdentification.GetSystemIdForPublisher();
                // Hashes the publisher-scoped system id with SHA-512.
                IBuffer hashMaterial = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512).HashData(token.Id);

                // Keeps the first 4 bytes of the digest as 8 uppercase hex digits. For example,
                // bytes 1A 2B 3C 4D give "1A-2B-3C-4D" from BitConverter, which becomes "1A2B3C4D"
                // once the dashes are removed.
                byte[] hash = new byte[4];
                hashMaterial.CopyTo(0, hash, 0, hash.Length);
                localDeviceId = BitConverter.ToString(hash).Replace("-", "");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            LogManager.Instance.Write("localDeviceId : " + localDeviceId);
            return localDeviceId;
        }

        public async Task<String> GetEncryptedLocalDeviceIdAsync()
        {
            // Encrypts the UTF-8 bytes of the cached LocalDeviceId with AES-CBC and PKCS5 padding,
            // keyed by the decrypted auth key, and returns the ciphertext as Base64.
            var sessionCipher = new AesCbcPkcs5PaddingCipher((await GetDecryptedAuthKey()).ToArray());
            string encryptedLocalDeviceId = Convert.ToBase64String(sessionCipher.EncryptData(Encoding.UTF8.GetBytes(LocalDeviceId)));

            return encryptedLocalDeviceId;
        }

        #endregion Instance Method

        #endregion Method : public


        //------------------------------------------------------------------------------
        #region Method : protected


        protected virtual void AuthenticationConnection_Disconnected(object sender, DisconnectedEventArgs e)
        {
            LogManager.Instance.Write("In");

            // Maps the disconnect reason to an error code. A PairingBleFailed disconnect is
            // reported as BluetoothUnpaired as well, and unlisted reasons become Disconnected.
            switch (e.Reason)
            {
                case DisconnectionReason.AccessDenied:
                    OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothAccessDenied);
                    break;

                case DisconnectionReason.Unpaired:
                    // Unpaired counts as a Bluetooth pairing loss only on Bluetooth. On USB or
                    // Wi-Fi it is reported as a plain Disconnected.
                    if (this.ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                        OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothUnpaired);
                    else
                    {
                        OnAuthenticationCompleted(CompanionDeviceErrorCode.Disconnected);
                    }
                    break;

                case DisconnectionReason.PairingBleFailed:
                    OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothUnpaired);
                    break;

                case DisconnectionReason.NotPaired:
                    OnAuthenticationCompleted(CompanionDeviceErrorCode.BluetoothNotPaired);
                    break;

                case DisconnectionReason.Others:
                case DisconnectionReason.ServerError:
                default:
                    OnAuthenticationCompleted(CompanionDeviceErrorCode.Disconnected);
                    break;
            }

            // Every disconnect, whatever the reason, ends the attempt after the event is raised.
            this.StopAuthentication();
        }

        protected virtual async void AuthenticationConnection_Received(object sender, ReceivedEventArgs e)
        {
            try
            {
                // Only packets with the CDF tag and the AuthenticationResponse sub tag are acted
                // on. Anything else is logged and ignored without ending the attempt. Parse errors
                // are caught below and only logged.
                ResponsePacket response = new ResponsePacket(e.ReceivedData);
                LogManager.Instance.Write(string.Format("AuthenticationStatus : {0}, Tag : {1}, Sub Tag : {2}, Version : {3}", response.StatusCode, response.Tag, response.SubTag, response.Version));

                if (response.Tag == TagType.Cdf)
                {
                    CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.Unknown;
                    if (response.SubTag == SubTagType.AuthenticationResponse)
                    {
                        CdfAuthenticationResponseBody authenticationResponseBody = new CdfAuthenticationResponseBody(response.Body);
                        LogManager.Instance.Write("AuthenticationResponse ErrorCode : " + authenticationResponseBody.ErrorCode);

                        switch (authenticationResponseBody.ErrorCode)
                        {
                            case CdfAuthenticationResultType.OK:
                                // The stored friendly name takes precedence over the name in the
                                // response. If both are empty, the setting is left unchanged.
                                if (!string.IsNullOrEmpty(this.Device.DeviceFriendlyName))
                                {
                                    ValnoRiaSettings.PhoneDeviceName = this.Device.DeviceFriendlyName;
                                }
                                else if (!string.IsNullOrEmpty(response.DeviceName))
                                {
                                    ValnoRiaSettings.PhoneDeviceName = response.DeviceName;
                                }

                                // The phone's session key is decrypted with the cipher built for
                                // the request. If no request was built, _sessionKeyManager is null and
                                // the remote key stays null.
                                if (authenticationResponseBody.EncryptedSessionKeyBytes != null)
                                {
                                    _remoteSessionKey = _sessionKeyManager?.DecryptData(authenticationResponseBody.EncryptedSessionKeyBytes);
                                }

                                // The response's two HMAC buffers are verified. Only a Success
                                // result persists the device.
                                errorCode = await VerifyAuthenticationAsync(authenticationResponseBody.DkHmacBuffer, authenticationResponseBody.SkHmacBuffer);
                                if (errorCode == CompanionDeviceErrorCode.Success)
                                {
                                    byte[] sessionKey = null;
                                    // The shared session key is derived only when both halves
                                    // exist. Otherwise null is stored as the session key.
                                    if (_remoteSessionKey != null && _localSessionKey != null)
                                    {
                                        sessionKey = SessionKeyGenerator.CreateSessionKey(_remoteSessionKey, _localSessionKey);
                                    }

                                    string localAddr = string.Empty;
                                    string remoteAddr = string.Empty;
                                    // Bluetooth host names are normalized by parsing them as hex
                                    // into a ulong and formatting with "X", which gives uppercase
                                    // hex without leading zeros. For example, a value of 0x0012AB
                                    // becomes "12AB". Other transports keep the display names as
                                    // they are.
                                    if (ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                                    {
                                        localAddr = RegistrationManager.ConverHexStringToUlong(e.LocalHostName.DisplayName).ToString("X");
                                        remoteAddr = RegistrationManager.ConverHexStringToUlong(e.RemoteHostName.DisplayName).ToString("X");
                                    }
                                    else
                                    {
                                        localAddr = e.LocalHostName.DisplayName;
                                        remoteAddr = e.RemoteHostName.DisplayName;
                                    }

                                    LogManager.Instance.Write("AuthenticationResponse localAddr : " + localAddr);

                                    // Settings are written before the event is raised, so
                                    // subscribers already see the new authenticated device, the
                                    // last connected id and the protocol version.
                                    AuthenticationLocalSettings.LastConnectedDeviceId = this.Device.DeviceId;
                                    AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo(Device.DeviceId,
                                        localAddr,
                                        remoteAddr,
                                        sessionKey,
                                        response.GetDeviceType());
                                    AuthenticationLocalSettings.TargetAuthenticationProtocolVersion = response.Version;
                                    OnAuthenticationCompleted(errorCode);
                                }
                                else
                                {
                                    OnAuthenticationCompleted(errorCode);
                                }

                                break;
                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_DEVICE_DELETED:
                                // A deletion notice naming a different device id is reported as
                                // RequestWrongDevice rather than DeviceDeleted.
                                if (response.DeviceId != this.Device.DeviceId)
                                {
                                    errorCode = CompanionDeviceErrorCode.RequestWrongDevice;
                                }
                                else
                                {
                                    errorCode = CompanionDeviceErrorCode.DeviceDeleted;
                                }
                                OnAuthenticationCompleted(errorCode);
                                break;
                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_HMAC_INVALID:
                                errorCode = CompanionDeviceErrorCode.HmacInvalid;
                                OnAuthenticationCompleted(errorCode);
                                break;
                            case CdfAuthenticationResultType.CDF_AUTH_ERRORCODE_DEVICE_NOT_SECURED:
                                errorCode = CompanionDeviceErrorCode.DeviceNotSecured;
                                OnAuthenticationCompleted(errorCode);
                                break;
                            // Any result code not listed above is reported as UserCanceled.
                            default:
                                errorCode = CompanionDeviceErrorCode.UserCanceled;
                                OnAuthenticationCompleted(errorCode);
                                break;
                        }

                        // Every AuthenticationResponse ends the attempt, whether it succeeded or
                        // failed.
                        this.StopAuthentication();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Raised when UDP enumeration finishes while this handler is still attached.
        /// Instance_DeviceFound detaches it first, so reaching here reports DnssdEnumerationFailed
        /// and ends the attempt.
        /// </summary>
        protected virtual void Instance_EnumerationCompleted(object sender, object e)
        {
            LogManager.Instance.Write("(+)");
            this.OnAuthenticationCompleted(CompanionDeviceErrorCode.DnssdEnumerationFailed);
            this.StopAuthentication();
        }

        protected virtual async void Instance_DeviceFound(object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write("DeviceId : " + e?.DeviceId);
            try
            {
                // Stopped first, so no further discovery events reach this object and the USB
                // fallback timer is cancelled.
                this.StopUdpWatcher();

                if (Device != null && e != null)
                {
                    // Over USB, a discovered device with a different id is reported as
                    // WrongUsbOpened and no connection is made.
                    if (Device.DeviceId != e.DeviceId && ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                    {
                        OnAuthenticationCompleted(CompanionDeviceErrorCode.WrongUsbOpened);
                        return;
                    }

                    else if (_authenticationConnection != null && !_authenticationConnection.IsConnected)
                    {
                        _authenticationConnection.Dispose();
                        if (ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                        {
                            // Over USB, the discovered ports are stored and the connection targets
                            // loopback. Over Wi-Fi, it targets the discovered remote address.
                            ValnoRiaSettings.AuthenticationPortNumber = e.PortNumber;
                            await Task.Delay(100);
                            ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                            _authenticationConnection?.Connect(new HostName("127.0.0.1"), e.PortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
                        }
                        else
                        {
                            ValnoRiaSettings.NotificationPortNumber = e.NotificationPortNumber;
                            _authenticationConnection?.Connect(new HostName(e.RemoteAddress), e.PortNumber.ToString(), SocketProtectionLevel.PlainSocket, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
        }

        /// <summary>
        /// Attaches this object's Received, Connected and Disconnected handlers to each new
        /// connection.
        /// </summary>
        protected AuthenticationConnection CreateAuthenticationConnection()
        {
            AuthenticationConnection createdAuthenticationConnection = new AuthenticationConnection();
            createdAuthenticationConnection.Received += this.AuthenticationConnection_Received;
            createdAuthenticationConnection.Connected += this.AuthenticationConnection_Connected;
            createdAuthenticationConnection.Disconnected += this.AuthenticationConnection_Disconnected;
            return createdAuthenticationConnection;
        }
        #endregion Method : protected
    }
}
