/*
 * Mirrors the native WINBIO_UNIT_SCHEMA layout so Marshal.PtrToStructure can copy each element of
 * the array that WinBioEnumBiometricUnits returns. The field order and sizes set its marshalled
 * size, which WinBio uses as the step between elements.
 */
using System.Runtime.InteropServices;

namespace Quavilor.Security.Credentials.Biometrics
{
    /// <summary>
    /// WINBIO_UNIT_SCHEMA: one biometric unit as WinBioEnumBiometricUnits describes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WinBioUnitSchema
    {
        /// <summary>
        /// This unit id is the one Identify reports and EnumEnrollments takes.
        /// </summary>
        public int UnitId;
        public WinBioPoolType PoolType;
        public WinBioBiometricType BiometricFactor;
        public WinBioSensorSubType SensorSubType;
        public WinBioCapabilities Capabilities;
        /// <summary>
        /// Each string is an inline fixed buffer of 256 UTF-16 characters, as CharSet.Unicode
        /// selects, not a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceInstanceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SerialNumber;
        public WinBioVersion FirmwareVersion;
    }
}
