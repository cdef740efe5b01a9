/*
 * Declares enums and structs for biometric notifications, laid out sequentially or at explicit
 * offsets so they match native memory when marshalled.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.ValnoRia.Notification.Biometric
{
    public enum EnrollmentStatus
    {
        Unknown,
        NotEnrolled,
        Enrolled,
    }

    public enum ComponentType
    {
        /// <summary>
        /// Values 1 to 3 are the Windows Biometric Framework component types.
        /// </summary>
        WINBIO_COMPONENT_SENSOR = 0x00000001,
        WINBIO_COMPONENT_ENGINE = 0x00000002,
        WINBIO_COMPONENT_STORAGE = 0x00000003
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ENROLLMENT_STATUS_INFO
    {
        public EnrollmentStatus Status;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SESSION_STATUS_INFO
    {
        public Int32 SessionId;
        public Int32 SessionChangeReason;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ENROLLED_DEVICE_ITEM
    {
        /// <summary>
        /// Bluetooth address held in the low 48 bits of a 64-bit value.
        /// </summary>
        public UInt64 BluetoothAddress;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsCurrentUser;
    }

    // Selected device changed
    [StructLayout(LayoutKind.Sequential)]
    internal struct SELECTED_DEVICE_INFO
    {
        public UInt64 BluetoothAddress;
    }

    // Device seen
    [StructLayout(LayoutKind.Sequential)]
    internal struct IDENTITY_STATUS_INFO
    {
        public UInt64 BluetoothAddress;
        public Int64 IdentityTime;
    }

    /// <summary>
    /// A TOKEN_USER followed by a 68-byte buffer; with no StructLayout it takes the default
    /// sequential layout of a C# struct.
    /// </summary>
    public struct TOKEN
    {
        public TOKEN_USER tokenUser;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)]
        public byte[] buffer;
    }

    /// <summary>
    /// Type at offset 0 tells which of Null, Wildcard or Size applies; those three overlap at
    /// offset 4, so writing one overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct WINBIO_IDENTITY
    {
        [FieldOffset(0)]
        public UInt32 Type;
        [FieldOffset(4)]
        public UInt32 Null;
        [FieldOffset(4)]
        public UInt32 Wildcard;
        [FieldOffset(4)]
        public UInt32 Size;
        [FieldOffset(8)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)]
        public byte[] Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WINBIO_VERSION
    {
        public int MajorVersion;

        public int MinorVersion;
    }
}
