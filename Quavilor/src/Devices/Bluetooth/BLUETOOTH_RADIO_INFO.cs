using System;
using System.Runtime.InteropServices;

namespace Quavilor.Devices.Bluetooth
{
    /// <summary>
    /// Win32 BLUETOOTH_RADIO_INFO, filled in by BluetoothGetRadioInfo; dwSize must hold the
    /// structure's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BLUETOOTH_RADIO_INFO
    {
        public UInt32 dwSize;
        public UInt64 address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string szName;
        public UInt32 ulClassofDevice;
        public UInt16 lmpSubversion;
        public UInt16 manufacturer;
    }
}
