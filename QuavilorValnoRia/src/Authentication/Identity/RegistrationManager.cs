/*
 * Registers a phone as a companion device for this PC. One shared instance opens an authentication
 * connection over Bluetooth, Wi-Fi, USB or a given host address, reads Cdf packets from the phone
 * and reports the passkey and its confirmation through two events. StartRegistration must run
 * first, because it sets Device, the connection type and the connection that the handlers and
 * sends rely on; StopRegistration unhooks and disposes that connection.
 * StartRegisteringInAppDevice puts a protected auth key on Device, and
 * FinishRegisteringInAppDevice then saves Device in the stored device list. The static helpers
 * read, rename or remove stored entries, each by reading the list, changing it and assigning it
 * back.
 */
namespace Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Connection;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.ValnoRia.Version;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Security.Cryptography.DataProtection;
using Windows.Security.ExchangeActiveSyncProvisioning;

public partial class RegistrationManager : AuthenticationManager
{
    /// <summary>
    /// Starts at 2 and changes only when a MaximumDeviceRegistered response carries a description
    /// that parses as an integer.
    /// </summary>
    public int MaxRegistrationAvailableDevice { get; private set; } = 2;
    /// <summary>
    /// Set only by the registration and PIN-confirm response handlers. StartRegistration does not
    /// reset it, so a value left by an earlier attempt stays until a later response changes it.
    /// </summary>
    public CompanionDeviceErrorCode ErrorCode { get; private set; } = CompanionDeviceErrorCode.Unknown;

    /// <summary>
    /// Taken from each received packet, so it holds the sender of the most recent one and stays
    /// null until the first arrives.
    /// </summary>
    public HostName RemoteHostName { get; private set; } = null;
    private AuthenticationVersion authenticationVersion;

    private static RegistrationManager _instance = null;
    public static RegistrationManager Instance
    {
        // Creates the instance on the first read and returns that same object on every later read.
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
    /// Raised both when a passkey arrives and when the connection fails. On failure the passkey is
    /// empty and the error code gives the reason.
    /// </summary>
    public event Windows.Foundation.TypedEventHandler<RegistrationManager, PasskeyReceivedEventArgs> PasskeyReceived;
    public event Windows.Foundation.TypedEventHandler<RegistrationManager, PasskeyConfirmedEventArgs> PasskeyConfirmed;

    /// <summary>
    /// The constructor is private, so Instance is the only way to get an object. The version object
    /// is created once here and supplies the PC version for every packet built below.
    /// </summary>
    private RegistrationManager()
    {
        authenticationVersion = AuthenticationVersion.Create();
    }

    /// <summary>
    /// Resets Device and the connection for a new attempt, then connects. With an address it
    /// connects straight to it; without one it lets ConnectWiFi or ConnectUsb find the phone by its
    /// device id.
    /// </summary>
    public void StartRegistration(string deviceId, string remoteAddress, ValnoRiaConnectionType connectionType)
    {
        LogManager.Instance.Write($"deviceId : {deviceId}, remoteAddress : {remoteAddress}, connectionType : {connectionType}");

        // Placeholder configuration with no auth key, the Confirm pass type, the Phone kind and
        // Bluetooth address 0. FinishRegisteringInAppDevice later builds a new one from its device
        // type and Bluetooth address, adding the protected key.
        var configData = new ConfigData(null, null, QuavilorPassType.Confirm, DeviceKind.Phone, 0, authenticationVersion.GetPCVersion());
        Device = new CompanionDeviceInfo(deviceId, string.Empty, configData, string.Empty);
        AuthenticationKind = AuthenticationKind.Register;
        ValnoRiaConnectionType = connectionType;

        // Stored in the field that StopRegistration unhooks and disposes.
        _authenticationConnection = CreateAuthenticationConnection();

        // A Bluetooth type with no address matches neither inner branch, so no connection is
        // started for it here.
        if (!string.IsNullOrEmpty(remoteAddress))
        {
            if (connectionType == ValnoRiaConnectionType.Bluetooth)
            {
                // The address must be bare hex digits, for example "1A2B" becomes 6699. Separators
                // such as colons make Parse throw, and the exception leaves StartRegistration
                // because nothing here catches it.
                ConnectBluetooth(ulong.Parse(remoteAddress, NumberStyles.HexNumber));
            }
            else
            {
                var hostName = new HostName(remoteAddress);
                // Connects without socket encryption to the authentication port from the settings.
                _authenticationConnection.Connect(hostName, ValnoRiaSettings.AuthenticationPortNumber.ToString(), Windows.Networking.Sockets.SocketProtectionLevel.PlainSocket, true, false);
            }
        }
        else
        {
            if (ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
            {
                ConnectWiFi(Device.DeviceId);
            }
            else if (ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                ConnectUsb(Device.DeviceId);
            }
        }
    }

    /// <summary>
    /// Handlers are detached before Dispose so that a late event cannot reach this manager through
    /// a dead connection. A second call skips the connection block and only repeats StopUdpWatcher.
    /// </summary>
    public void StopRegistration()
    {
        if (_authenticationConnection != null)
        {
            _authenticationConnection.Received -= AuthenticationConnection_Received;
            _authenticationConnection.Connected -= AuthenticationConnection_Connected;
            _authenticationConnection.Disconnected -= AuthenticationConnection_Disconnected;
            _authenticationConnection.Dispose();
            _authenticationConnection = null;
        }

        StopUdpWatcher();
    }

    /// <summary>
    /// Sends the user's answer about the PIN. True sends OK with PinConfirmed, and false sends
    /// user-canceled with PinCanceled. The initial unknown values are always replaced, and any
    /// exception is only logged, so the caller cannot tell that a send failed.
    /// </summary>
    public async Task SendPasskeyConfirm(bool isPinConfirmOk)
    {

        try
        {
            ResponsePacket packet = null;

            ConfirmPinResultType confirmPinResult = ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_UNKNOWN;
            StatusCode statusCode = StatusCode.Unknown;

            if (isPinConfirmOk == true)
            {
                confirmPinResult = ConfirmPinResultType.OK;
                statusCode = StatusCode.PinConfirmed;
            }
            else
            {
                confirmPinResult = ConfirmPinResultType.CDF_CONFIRM_PIN_ERRORCODE_USERCANCELED;
                statusCode = StatusCode.PinCanceled;
            }

            var body = new CdfPinConfirmRequestBody(confirmPinResult);
            // Sent as a response packet that identifies this PC by its device id, Bluetooth
            // address, name and version.
            packet = new ResponsePacket(TagType.Cdf, SubTagType.PinConfirmResponse, statusCode, body, AuthenticationManager.LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, AuthenticationManager.LocalDeviceName, authenticationVersion.GetPCVersion());
            await SendPacketAsync(packet.ToCommandBytes());
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }
    }

    /// <summary>
    /// Unlike the PIN answer, this is sent as a request packet with the description "UnlockOption".
    /// Failures are only logged.
    /// </summary>
    public async Task SendUnlockOption(bool isUnlockEnabled)
    {
        try
        {
            LogManager.Instance.Write($"isUnlockEnabled : {isUnlockEnabled}");

            RequestPacket packet = null;

            packet = new RequestPacket(TagType.Cdf, SubTagType.UnlockOptionRequest, "UnlockOption", new UnlockOptionRequestBody(isUnlockEnabled), AuthenticationManager.LocalDeviceId, ValnoRiaSettings.LocalBluetoothAddress, AuthenticationManager.LocalDeviceName, authenticationVersion.GetPCVersion());
            await SendPacketAsync(packet.ToCommandBytes());
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }
    }

    /// <summary>
    /// Returns StartRegistrationFailed if anything throws, for example when Device is still null
    /// because StartRegistration has not run. Returns EncryptionFailed when protection yields no
    /// buffer, and Success otherwise.
    /// </summary>
    public async Task<CompanionDeviceErrorCode> StartRegisteringInAppDevice()
    {
        CompanionDeviceErrorCode errorCode = CompanionDeviceErrorCode.StartRegistrationFailed;

        try
        {
            LogManager.Instance.Write($"In");

            EcdhHelper.Instance.CreateDeviceKeyAndAuthKeyForCDF();
            var tmpDeviceKey = EcdhHelper.Instance.GetDeviceKeyForCDF();
            var authKey = EcdhHelper.Instance.GetAuthKeyForCDF();


            // The raw key is kept on Device only until ProtectAuthKey replaces it with the
            // protected bytes.
            Device.Configuration.AuthKey = authKey;

            errorCode = await ProtectAuthKey();
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }

        return errorCode;
    }

    /// <summary>
    /// Removes any stored entry with the same DeviceId first, so registering the same phone again
    /// leaves one entry. Then it saves a rebuilt Device that carries the given USB id.
    /// </summary>
    public CompanionDeviceErrorCode FinishRegisteringInAppDevice(string usbId)
    {
        var result = CompanionDeviceErrorCode.FinishRegistrationFailed;

        try
        {
            DeregisterDevice(Device);

            var configData = new ConfigData(null, Device.Configuration.AuthKey, QuavilorPassType.Confirm, Device.Configuration.DeviceTypeV2, Device.Configuration.BluetoothAddress, authenticationVersion.GetPCVersion());
            var newDevice = new CompanionDeviceInfo(Device.DeviceId, Device.DeviceFriendlyName, configData, usbId);
            // Device is replaced before saving, so if the save throws, Device already holds the
            // new object while the result stays FinishRegistrationFailed.
            Device = newDevice;

            var devices = AuthenticationLocalSettings.AppCompanionDevices;
            devices.Add(newDevice);
            AuthenticationLocalSettings.AppCompanionDevices = devices;

            result = CompanionDeviceErrorCode.Success;
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }

        return result;
    }

    /// <summary>
    /// Has no catch of its own, so exceptions from ProtectAsync reach the caller's catch. After
    /// success, Configuration.AuthKey holds only the protected bytes.
    /// </summary>
    private async Task<CompanionDeviceErrorCode> ProtectAuthKey()
    {
        var errorCode = CompanionDeviceErrorCode.EncryptionFailed;

        // The "LOCAL=user" descriptor ties the protected data to the current user on this machine.
        var provider = new DataProtectionProvider("LOCAL=user");
        var encryptedBuffer = await provider.ProtectAsync(Device.Configuration.AuthKey.AsBuffer());

        if (encryptedBuffer != null)
        {
            Device.Configuration.AuthKey = encryptedBuffer.ToArray();
            errorCode = CompanionDeviceErrorCode.Success;
        }
        else
        {
            LogManager.Instance.Write("Encrypted Key is null.");
        }

        return errorCode;
    }

    /// <summary>
    /// Matches the stored entry by DeviceId and copies only the friendly name into it before
    /// writing the list back. A null device or an id with no match changes nothing.
    /// </summary>
    public static void UpdateCompanionDeviceName(CompanionDeviceInfo device)
    {
        LogManager.Instance.Write("(+)");

        if (device != null)
        {
            List<CompanionDeviceInfo> devices = RegistrationManager.FindCompanionDevices();
            CompanionDeviceInfo findedDevice = devices.FirstOrDefault(x => x.DeviceId == device.DeviceId);

            if (findedDevice != null)
            {
                findedDevice.DeviceFriendlyName = device.DeviceFriendlyName;

                AuthenticationLocalSettings.AppCompanionDevices = devices;
            }
        }
    }

    /// <summary>
    /// Returns Quavilor when the lowercased system manufacturer contains "quavilor electronics",
    /// and Galaxy when the lowercased product name also contains "galaxy". Otherwise, or if reading
    /// the device information throws, it returns Others.
    /// </summary>
    public static ManufacturerType GetManufacturerType()
    {
        var manufacturerType = ManufacturerType.Others;

        try
        {
            var deviceInfo = new EasClientDeviceInformation();
            string manufacturer = deviceInfo.SystemManufacturer;
            string productName = deviceInfo.SystemProductName;

            if (string.IsNullOrEmpty(manufacturer) == false)
            {
                manufacturer = manufacturer.ToLower();

                if (manufacturer.Contains("quavilor electronics"))
                {
                    manufacturerType = ManufacturerType.Quavilor;

                    if (string.IsNullOrEmpty(productName) == false)
                    {
                        productName = productName.ToLower();

                        if (productName.Contains("galaxy"))
                        {
                            manufacturerType = ManufacturerType.Galaxy;
                        }
                    }
                }
            }

            LogManager.Instance.Write($"ManufacturerType : {manufacturerType}");
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }

        return manufacturerType;
    }

    /// <summary>
    /// Keeps only the characters 0-9 and upper-case A-F, so "00:1A:2B" becomes "001A2B", which is
    /// 6699. Lower-case letters are dropped too, so "1a2b" becomes "12", which is 18. Input that is
    /// empty after filtering, null or longer than 16 digits throws inside, which is logged and
    /// returns 0.
    /// </summary>
    public static ulong ConverHexStringToUlong(string hexString)
    {
        ulong result = 0;

        try
        {
            string numbers = "0123456789ABCDEF";
            hexString = new string(hexString.Where(x => numbers.Contains(x)).ToArray());

            result = ulong.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }

        return result;
    }

    /// <summary>
    /// When the pass is supported, finger, iris and multi map to their own types and any other
    /// value maps to Confirm. Otherwise only finger with legacy finger available gives
    /// LegacyFingerprint, and everything else gives Confirm, so the initial value is always
    /// replaced.
    /// </summary>
    private QuavilorPassType GetQuavilorPassType(bool isQuavilorPassSupported, bool isLegacyFingerAvailable, SupportedBioAuthType supportedBioAuthType)
    {
        QuavilorPassType quavilorPassType = QuavilorPassType.FingerPrintIris;

        if (isQuavilorPassSupported == true)
        {
            switch (supportedBioAuthType)
            {
                case SupportedBioAuthType.BIO_AUTH_TYPE_FINGER:
                    {
                        quavilorPassType = QuavilorPassType.FingerPrint;
                    }
                    break;
                case SupportedBioAuthType.BIO_AUTH_TYPE_IRIS:
                    {
                        quavilorPassType = QuavilorPassType.Iris;
                    }
                    break;
                case SupportedBioAuthType.BIO_AUTH_TYPE_MULTI:
                    {
                        quavilorPassType = QuavilorPassType.FingerPrintIris;
                    }
                    break;
                default:
                    {
                        quavilorPassType = QuavilorPassType.Confirm;
                    }
                    break;
            }
        }
        else
        {
            if (supportedBioAuthType == SupportedBioAuthType.BIO_AUTH_TYPE_FINGER)
            {
                if (isLegacyFingerAvailable == true)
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

        LogManager.Instance.Write($"quavilorPassType : {quavilorPassType}");

        return quavilorPassType;
    }

    /// <summary>
    /// The passkey defaults to empty for the error-only calls made by the disconnect and
    /// enumeration handlers.
    /// </summary>
    public void OnPasskeyReceived(CompanionDeviceErrorCode errorCode, string passkey = "")
    {
        PasskeyReceived?.Invoke(this, new PasskeyReceivedEventArgs(passkey, Device, errorCode));
    }

    public void OnPasskeyConfirmed(CompanionDeviceErrorCode errorCode)
    {
        PasskeyConfirmed?.Invoke(this, new PasskeyConfirmedEventArgs(Device, errorCode));
    }

    /// <summary>
    /// Callers change the returned list and assign it back to
    /// AuthenticationLocalSettings.AppCompanionDevices to store the change.
    /// </summary>
    public static List<CompanionDeviceInfo> FindCompanionDevices()
    {
        var devices = AuthenticationLocalSettings.AppCompanionDevices;
        LogManager.Instance.Write($"Device Count : {devices.Count}");

        return devices;
    }

    public static bool HasRegisteredDevice()
    {
        return FindCompanionDevices().Any();
    }

    /// <summary>
    /// Each device is removed by DeregisterDevice, which reads and writes the stored list itself.
    /// </summary>
    public static void DeregisterDevices()
    {
        LogManager.Instance.Write($"In");

        foreach (var device in RegistrationManager.FindCompanionDevices())
        {
            RegistrationManager.DeregisterDevice(device);
        }
    }

    /// <summary>
    /// Removes the first stored entry whose DeviceId matches. A null device throws while building
    /// the log line, and that exception is caught and logged.
    /// </summary>
    public static void DeregisterDevice(CompanionDeviceInfo device)
    {
        try
        {
            LogManager.Instance.Write("Device ID : " + device.DeviceId);

            var devices = RegistrationManager.FindCompanionDevices();
            var findedDevice = devices.FirstOrDefault(x => x.DeviceId == device.DeviceId);
            if (findedDevice != null)
            {
                devices.Remove(findedDevice);

                AuthenticationLocalSettings.AppCompanionDevices = devices;
            }
        }
        catch (Exception e)
        {
            LogManager.Instance.Write($"Exception : {e}");
        }
    }

    /// <summary>
    /// Completion of device enumeration is reported to listeners as BluetoothAccessDenied.
    /// </summary>
    protected override void Instance_EnumerationCompleted(object sender, object e)
    {
        OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
    }

    protected override void Instance_DeviceFound(object sender, Quavilor.ValnoRia.Connection.ConnectionInformation e)
    {
        base.Instance_DeviceFound(sender, e);
    }

    /// <summary>
    /// Turns the disconnect reason into an error code sent through PasskeyReceived, without
    /// changing the ErrorCode property. Unpaired counts as BluetoothUnpaired only on a Bluetooth
    /// connection. PairingBleFailed also reports BluetoothUnpaired, and any other reason reports
    /// Disconnected.
    /// </summary>
    protected override void AuthenticationConnection_Disconnected(object sender, DisconnectedEventArgs e)
    {
        LogManager.Instance.Write($"In");

        switch (e.Reason)
        {
            case DisconnectionReason.AccessDenied:
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothAccessDenied);
                break;
            case DisconnectionReason.Unpaired:
                {
                    if (ValnoRiaConnectionType == ValnoRiaConnectionType.Bluetooth)
                    {
                        OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothUnpaired);
                    }
                    else
                    {
                        OnPasskeyReceived(CompanionDeviceErrorCode.Disconnected);
                    }
                }
                break;
            case DisconnectionReason.PairingBleFailed:
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothUnpaired);
                break;
            case DisconnectionReason.NotPaired:
                OnPasskeyReceived(CompanionDeviceErrorCode.BluetoothNotPaired);
                break;
            default:
                OnPasskeyReceived(CompanionDeviceErrorCode.Disconnected);
                break;
        }
    }

    protected override void AuthenticationConnection_Received(object sender, ReceivedEventArgs e)
    {
        try
        {
            // Recorded before parsing, so it is updated even for packets that fail to parse or are
            // ignored.
            RemoteHostName = e.RemoteHostName;
            // The base handler sees every packet before it is filtered here.
            base.AuthenticationConnection_Received(sender, e);

            var packet = new ResponsePacket(e.ReceivedData);
            LogManager.Instance.Write($"AuthenticationStatus : {packet.StatusCode}, Tag : {packet.Tag}, Sub Tag : {packet.SubTag}, Version : {packet.Version}");

            if (packet.Tag == TagType.Cdf)
            {
                switch (packet.SubTag)
                {
                    case SubTagType.RegistrationResponse:
                        ProcessPasskey(packet);
                        break;
                    case SubTagType.PinConfirmResponse:
                        ProcessPasskeyConfirmation(packet);
                        break;
                    default:
                        // Other Cdf sub-tags leave without the error check, so they never stop the
                        // registration.
                        return;
                }

                // This reads ErrorCode as the handler above left it. ProcessPasskey changes it
                // only for its two error statuses, so in other cases the value already present
                // decides whether the connection is stopped.
                if (ErrorCode != CompanionDeviceErrorCode.Success)
                {
                    StopRegistration();
                }
            }
        }
        catch (Exception ex)
        {
            LogManager.Instance.Write($"Exception : {ex}");
        }
    }

    /// <summary>
    /// On MaximumDeviceRegistered or DeviceNotSecured the passkey stays empty. The event is raised
    /// in every case with the current ErrorCode.
    /// </summary>
    private void ProcessPasskey(ResponsePacket response)
    {
        var passkey = string.Empty;

        if (response.StatusCode == StatusCode.MaximumDeviceRegistered)
        {
            HandleMaximumDeviceRegisteredError(response);
        }
        else if (response.StatusCode == StatusCode.DeviceNotSecured)
        {
            HandleDeviceNotSecuredError();
        }
        else
        {
            passkey = GetPasskeyFromResponse(response);
        }

        OnPasskeyReceived(ErrorCode, passkey);
    }

    private void ProcessPasskeyConfirmation(ResponsePacket response)
    {
        var cdfPinConfirmResponseBody = new CdfPinConfirmResponseBody(response.Body);
        // A zero result counts as success, and any other value is reported as
        // PinConfirmationCanceled.
        if (cdfPinConfirmResponseBody.ConfirmPinResult == 0)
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

        var desc = response.Description;
        // For example, a description of "3" sets the limit to 3. A non-numeric description keeps
        // the previous limit, which starts at 2.
        if (desc != null && string.IsNullOrEmpty(desc) == false)
        {
            if (int.TryParse(desc, out int parseNum) == true)
            {
                MaxRegistrationAvailableDevice = parseNum;
            }
        }
    }

    private void HandleDeviceNotSecuredError()
    {
        ErrorCode = CompanionDeviceErrorCode.DeviceNotSecured;
    }

}
