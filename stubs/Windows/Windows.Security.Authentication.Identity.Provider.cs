// Stand-in for the Windows Runtime namespace Windows.Security.Authentication.Identity.Provider (the companion-device sign-in framework, kept in memory).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Authentication.Identity.Provider
{
    [Flags]
    public enum SecondaryAuthenticationFactorDeviceCapabilities : uint
    {
        SecureStorage = 1,
    }

    public enum SecondaryAuthenticationFactorDeviceFindScope
    {
        User = 0,
        AllUsers = 1,
    }

    public enum SecondaryAuthenticationFactorRegistrationStatus
    {
        Failed = 0,
        Started = 1,
        CanceledByUser = 2,
        PinSetupRequired = 3,
        DisabledByPolicy = 4,
    }

    public enum SecondaryAuthenticationFactorAuthenticationStatus
    {
        Started = 1,
        UnknownDevice = 2,
        InvalidAuthenticationStage = 4,
    }

    public enum SecondaryAuthenticationFactorFinishAuthenticationStatus
    {
        Failed = 0,
        Completed = 1,
        NonceExpired = 2,
    }

    public enum SecondaryAuthenticationFactorAuthenticationMessage
    {
        SwipeUpWelcome = 1,
        BluetoothIsDisabled = 6,
        WiFiIsDisabled = 8,
        DisabledByPolicy = 10,
        UnauthorizedUser = 14,
        TryAgain = 16,
    }

    public enum SecondaryAuthenticationFactorAuthenticationStage
    {
        NotStarted = 0,
        WaitingForUserConfirmation = 1,
        CollectingCredential = 2,
        CredentialAuthenticated = 5,
    }

    /// <summary>A registered companion device, with its keys (kept in memory).</summary>
    internal sealed class RegisteredDevice
    {
        public string DeviceId;
        public string FriendlyName;
        public byte[] DeviceKey;
        public byte[] AuthenticationKey;
        public byte[] ConfigurationData = new byte[0];
        public bool Finished;
    }

    public sealed class SecondaryAuthenticationFactorInfo
    {
        internal SecondaryAuthenticationFactorInfo(RegisteredDevice device)
        {
            DeviceId = device.DeviceId;
            DeviceFriendlyName = device.FriendlyName;
            DeviceConfigurationData = WinBuffer.FromBytes((byte[])device.ConfigurationData.Clone());
        }

        public string DeviceId { get; }

        public string DeviceFriendlyName { get; }

        public IBuffer DeviceConfigurationData { get; }
    }

    public sealed class SecondaryAuthenticationFactorRegistrationResult
    {
        internal SecondaryAuthenticationFactorRegistrationResult(SecondaryAuthenticationFactorRegistrationStatus status, SecondaryAuthenticationFactorRegistration registration)
        {
            Status = status;
            Registration = registration;
        }

        public SecondaryAuthenticationFactorRegistrationStatus Status { get; }

        public SecondaryAuthenticationFactorRegistration Registration { get; }
    }

    /// <summary>Registers companion devices: a registration started here is kept once it is finished.</summary>
    public sealed class SecondaryAuthenticationFactorRegistration
    {
        internal static readonly List<RegisteredDevice> Devices = new List<RegisteredDevice>();

        private readonly RegisteredDevice _device;

        private SecondaryAuthenticationFactorRegistration(RegisteredDevice device)
        {
            _device = device;
        }

        internal static RegisteredDevice Find(string deviceId)
        {
            lock (Devices) return Devices.FirstOrDefault(d => d.Finished && d.DeviceId == deviceId);
        }

        /// <summary>
        /// This always gives Started, and the capabilities and model number are ignored. Windows
        /// can answer Failed, PinSetupRequired or DisabledByPolicy instead.
        /// </summary>
        public static IAsyncOperation<SecondaryAuthenticationFactorRegistrationResult> RequestStartRegisteringDeviceAsync(string deviceId,
            SecondaryAuthenticationFactorDeviceCapabilities capabilities, string deviceFriendlyName, string deviceModelNumber,
            IBuffer deviceKey, IBuffer mutualAuthenticationKey)
        {
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("The device id is empty.", nameof(deviceId));
            var device = new RegisteredDevice
            {
                DeviceId = deviceId,
                FriendlyName = deviceFriendlyName,
                DeviceKey = WinBuffer.Of(deviceKey).CopyBytes(),
                AuthenticationKey = WinBuffer.Of(mutualAuthenticationKey).CopyBytes(),
            };
            return AsyncInfo.FromResult(new SecondaryAuthenticationFactorRegistrationResult(
                SecondaryAuthenticationFactorRegistrationStatus.Started, new SecondaryAuthenticationFactorRegistration(device)));
        }

        public IAsyncAction FinishRegisteringDeviceAsync(IBuffer deviceConfigurationData)
        {
            var data = deviceConfigurationData == null ? new byte[0] : WinBuffer.Of(deviceConfigurationData).CopyBytes();
            return AsyncInfo.Run(ct =>
            {
                lock (Devices)
                {
                    if (_device.Finished) throw new InvalidOperationException("The registration is already finished.");
                    Devices.RemoveAll(d => d.DeviceId == _device.DeviceId);
                    _device.ConfigurationData = data;
                    _device.Finished = true;
                    Devices.Add(_device);
                }
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// The scope is ignored, so every finished device is listed. Windows lists only the current
        /// user's devices when the scope is User.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<SecondaryAuthenticationFactorInfo>> FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope queryType)
        {
            IReadOnlyList<SecondaryAuthenticationFactorInfo> infos;
            lock (Devices) infos = Devices.Where(d => d.Finished).Select(d => new SecondaryAuthenticationFactorInfo(d)).ToList();
            return AsyncInfo.FromResult(infos);
        }

        public static IAsyncAction UnregisterDeviceAsync(string deviceId)
        {
            return AsyncInfo.Run(ct =>
            {
                lock (Devices)
                {
                    if (Devices.RemoveAll(d => d.DeviceId == deviceId) == 0) throw new ArgumentException("The device is not registered: " + deviceId);
                }
                return Task.CompletedTask;
            });
        }

        public static IAsyncAction UpdateDeviceConfigurationDataAsync(string deviceId, IBuffer deviceConfigurationData)
        {
            var data = WinBuffer.Of(deviceConfigurationData).CopyBytes();
            return AsyncInfo.Run(ct =>
            {
                var device = Find(deviceId) ?? throw new ArgumentException("The device is not registered: " + deviceId);
                lock (Devices) device.ConfigurationData = data;
                return Task.CompletedTask;
            });
        }
    }

    public sealed class SecondaryAuthenticationFactorAuthenticationStageInfo
    {
        internal SecondaryAuthenticationFactorAuthenticationStageInfo(SecondaryAuthenticationFactorAuthenticationStage stage)
        {
            Stage = stage;
        }

        public SecondaryAuthenticationFactorAuthenticationStage Stage { get; }
    }

    public sealed class SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs
    {
        internal SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs(SecondaryAuthenticationFactorAuthenticationStageInfo stageInfo)
        {
            StageInfo = stageInfo;
        }

        public SecondaryAuthenticationFactorAuthenticationStageInfo StageInfo { get; }
    }

    public sealed class SecondaryAuthenticationFactorAuthenticationResult
    {
        internal SecondaryAuthenticationFactorAuthenticationResult(SecondaryAuthenticationFactorAuthenticationStatus status, SecondaryAuthenticationFactorAuthentication authentication)
        {
            Status = status;
            Authentication = authentication;
        }

        public SecondaryAuthenticationFactorAuthenticationStatus Status { get; }

        public SecondaryAuthenticationFactorAuthentication Authentication { get; }
    }

    /// <summary>
    /// An authentication with a registered device. It starts only in the stages where the sign-in screen collects a
    /// credential (a test sets the stage with <see cref="SetStage"/>). The service HMAC is HMAC-SHA256 under the
    /// authentication key of (service nonce | device nonce | session nonce); the device answers with the device HMAC
    /// (HMAC-SHA256 under the device key of the same) and the session HMAC (HMAC-SHA256 under the authentication key
    /// of device HMAC | session nonce), which Finish checks.
    /// </summary>
    public sealed class SecondaryAuthenticationFactorAuthentication
    {
        private static readonly object StageLock = new object();
        private static SecondaryAuthenticationFactorAuthenticationStage _stage = SecondaryAuthenticationFactorAuthenticationStage.NotStarted;

        private readonly RegisteredDevice _device;
        private readonly byte[] _serviceNonce;
        private bool _finished;

        private SecondaryAuthenticationFactorAuthentication(RegisteredDevice device, byte[] serviceNonce)
        {
            _device = device;
            _serviceNonce = serviceNonce;
            SessionNonce = WinBuffer.FromBytes(Random(32));
            DeviceNonce = WinBuffer.FromBytes(Random(32));
            ServiceAuthenticationHmac = WinBuffer.FromBytes(Mac(device.AuthenticationKey, Join(serviceNonce, DeviceNonce.ToBytes(), SessionNonce.ToBytes())));
        }

        public IBuffer SessionNonce { get; }

        public IBuffer DeviceNonce { get; }

        public IBuffer ServiceAuthenticationHmac { get; }

        public static event EventHandler<SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs> AuthenticationStageChanged;

        /// <summary>Moves the sign-in screen to a stage (as Windows does), raising AuthenticationStageChanged.</summary>
        public static void SetStage(SecondaryAuthenticationFactorAuthenticationStage stage)
        {
            SecondaryAuthenticationFactorAuthenticationStageInfo info;
            lock (StageLock)
            {
                _stage = stage;
                info = new SecondaryAuthenticationFactorAuthenticationStageInfo(stage);
            }
            AuthenticationStageChanged?.Invoke(null, new SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs(info));
        }

        private static byte[] Random(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static byte[] Join(params byte[][] parts)
        {
            var result = new byte[parts.Sum(p => p.Length)];
            var offset = 0;
            foreach (var part in parts)
            {
                global::System.Buffer.BlockCopy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }
            return result;
        }

        private static byte[] Mac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(data);
        }

        public static IAsyncOperation<SecondaryAuthenticationFactorAuthenticationStageInfo> GetAuthenticationStageInfoAsync()
        {
            lock (StageLock) return AsyncInfo.FromResult(new SecondaryAuthenticationFactorAuthenticationStageInfo(_stage));
        }

        public static IAsyncAction ShowNotificationMessageAsync(string deviceName, SecondaryAuthenticationFactorAuthenticationMessage message)
        {
            // This shows nothing. Windows displays the message for the device on the sign-in
            // screen.
            return AsyncInfo.Completed();
        }

        public static IAsyncOperation<SecondaryAuthenticationFactorAuthenticationResult> StartAuthenticationAsync(string deviceId, IBuffer serviceAuthenticationNonce)
        {
            var nonce = WinBuffer.Of(serviceAuthenticationNonce).CopyBytes();
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var device = SecondaryAuthenticationFactorRegistration.Find(deviceId);
                if (device == null) return new SecondaryAuthenticationFactorAuthenticationResult(SecondaryAuthenticationFactorAuthenticationStatus.UnknownDevice, null);
                lock (StageLock)
                {
                    if (_stage != SecondaryAuthenticationFactorAuthenticationStage.WaitingForUserConfirmation
                        && _stage != SecondaryAuthenticationFactorAuthenticationStage.CollectingCredential)
                    {
                        return new SecondaryAuthenticationFactorAuthenticationResult(SecondaryAuthenticationFactorAuthenticationStatus.InvalidAuthenticationStage, null);
                    }
                }
                return new SecondaryAuthenticationFactorAuthenticationResult(SecondaryAuthenticationFactorAuthenticationStatus.Started,
                    new SecondaryAuthenticationFactorAuthentication(device, nonce));
            }));
        }

        public IAsyncOperation<SecondaryAuthenticationFactorFinishAuthenticationStatus> FinishAuthenticationAsync(IBuffer deviceHmac, IBuffer sessionHmac)
        {
            var device = WinBuffer.Of(deviceHmac).CopyBytes();
            var session = WinBuffer.Of(sessionHmac).CopyBytes();
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                lock (this)
                {
                    if (_finished) return SecondaryAuthenticationFactorFinishAuthenticationStatus.NonceExpired;
                    _finished = true;
                }
                var expectedDevice = Mac(_device.DeviceKey, Join(_serviceNonce, DeviceNonce.ToBytes(), SessionNonce.ToBytes()));
                var expectedSession = Mac(_device.AuthenticationKey, Join(expectedDevice, SessionNonce.ToBytes()));
                var ok = expectedDevice.SequenceEqual(device) && expectedSession.SequenceEqual(session);
                if (!ok) return SecondaryAuthenticationFactorFinishAuthenticationStatus.Failed;
                SetStage(SecondaryAuthenticationFactorAuthenticationStage.CredentialAuthenticated);
                return SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed;
            }));
        }
    }

    internal static class BufferBytes
    {
        public static byte[] ToBytes(this IBuffer buffer) => WinBuffer.Of(buffer).CopyBytes();
    }
}
