/*
 * Gathers the error codes that the companion device features report, in one DataContract enum
 * whose members serialize by name. Values fall into blocks by hex prefix: 0x1000 for registration
 * and PIN steps, 0x1b00 for verification, 7200 onward matching StatusCode, 0x2000 for
 * authentication, 0x3000 for transport, 0x4000 for DNS-SD discovery and 0x9000 for other failures.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    [DataContract]
    public enum CompanionDeviceErrorCode
    {
        /// <summary>
        /// Success is 0 and is separate from Ok at 7200, so code that tests for success has to pick
        /// which of the two it means.
        /// </summary>
        [EnumMember]
        Success = 0,
        [EnumMember]
        RegistrationFailed = 0x00001001,
        [EnumMember]
        FinishRegistrationFailed = 0x00001002, // 4098
        [EnumMember]
        ChallengeDataVerificationFailed = 0x00001003,// 4099
        [EnumMember]
        PinConfirmationCanceled = 0x00001004,// 4100
        [EnumMember]
        AbortRegistration = 0x00001005,//4101        
        [EnumMember]
        DisabledByPolicy = 0x00001006,// 4102
        [EnumMember]
        PinCanceledByUser = 0x00001007,// 4103
        [EnumMember]
        PinSetupRequired = 0x00001008,// 4104
        [EnumMember]
        EncryptionFailed = 0x00001009,// 4105
        [EnumMember]
        StartRegistrationException = 0x0000100a,// 4106
        [EnumMember]
        FinishRegistrationException = 0x0000100b,// 4107
        [EnumMember]
        PinInternalError = 0x0000100c,// 4108
        [EnumMember]
        PinInvalidParameter = 0x0000100d,// 4109
        [EnumMember]
        RegistrationResponseBodyIsNull = 0x0000100e,//4110
        [EnumMember]
        EmptyTriggerInfo = 0x0000100f,//4111
        [EnumMember]
        DeviceNotSecured = 0x00001010,//4112
        [EnumMember]
        MaximumDeviceRegistered = 0x00001011,//4113
        [EnumMember]
        StartRegistrationFailed = 0x00001012,//4114
        /// <summary>
        /// 0x1b01 is 6913, which puts it just above the registration block and below 7200.
        /// </summary>
        [EnumMember]
        VerifyEnrollmentFailed = 0x00001b01,
        [EnumMember]
        VerifyFeatureSetFailed = 0x00001b02,
        /// <summary>
        /// Ok through CmdNotSupported share values with StatusCode 7200 to 7206, so a cast keeps
        /// the name. StatusCode 7207 to 7209 cast to unnamed values, because DeviceNotSecured and
        /// MaximumDeviceRegistered sit at 4112 and 4113 here.
        /// </summary>
        [EnumMember]
        Ok = 7200,
        [EnumMember]
        UnknownError = 7201,
        [EnumMember]
        AccessDenied = 7202,
        [EnumMember]
        UserNotEnrolled = 7203,
        [EnumMember]
        SimpleModeEnabled = 7204,
        [EnumMember]
        UserCanceled = 7205,
        [EnumMember]
        CmdNotSupported = 7206,
        [EnumMember]
        AuthenticationFailed = 0x00002001,//8193
        [EnumMember]
        NonceExpired = 0x00002002,//8194
        [EnumMember]
        DeviceDeleted = 0x00002003,//8195
        [EnumMember]
        NoRegisteredDevice = 0x00002004,//8196
        [EnumMember]
        HmacInvalid = 0x00002005,//8197
        [EnumMember]
        DecryptionFailed = 0x00002006,//8198
        [EnumMember]
        RequestWrongDevice = 0x00002007,//8199
        /// <summary>
        /// Transport failures start here: Bluetooth, connection and USB problems from 12289 to
        /// 12296.
        /// </summary>
        [EnumMember]
        SendPacketIsNull = 0x00003001,//12289
        [EnumMember]
        BluetoothDisconnected = 0x00003002,//12290
        [EnumMember]
        BluetoothException = 0x00003003,//12291
        [EnumMember]
        BluetoothAccessDenied = 0x00003004,//12292
        [EnumMember]
        BluetoothUnpaired = 0x00003005,//12293
        [EnumMember]
        BluetoothNotPaired = 0x00003006,//12294
        [EnumMember]
        Disconnected = 0x00003007,//12295
        [EnumMember]
        WrongUsbOpened = 0x00003008,//12296
        [EnumMember]
        DnssdEnumerationFailed = 0x00004001,//16385
        /// <summary>
        /// Unknown at 0x9001 is a different value from UnknownError at 7201.
        /// </summary>
        [EnumMember]
        Unknown = 0x00009001,//36865
        [EnumMember]
        ScreenSaverIsRunning = 0x00009002,//36866
    }
}
