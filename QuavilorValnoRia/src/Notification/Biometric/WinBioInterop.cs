using System;
using System.Runtime.InteropServices;

namespace Quavilor.ValnoRia.Notification.Biometric
{
    // Result codes of the WinBio calls.
    internal static class Consts
    {
        internal enum WinBio : uint
        {
            WINBIO_E_OK = 0x00000000,
        }
    }

    // Enrolled devices (IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICES): up to 50 Bluetooth addresses.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ENROLLED_DEVICE_INFO
    {
        public Int32 Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public UInt64[] BluetoothAddresses;
    }

    // Enrolled device list (IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICE_LIST): up to 50 items.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ENROLLED_DEVICE_LIST
    {
        public Int32 Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public ENROLLED_DEVICE_ITEM[] DeviceInfo;
    }

    // Token information classes of GetTokenInformation.
    internal enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public UInt32 Attributes;
    }

    // User of an access token, as filled in by GetTokenInformation(TokenUser).
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_USER
    {
        public SID_AND_ATTRIBUTES User;
    }
}
