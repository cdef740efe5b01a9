/*
 * Mirrors a Win32 Bluetooth parameter struct whose only field, dwSize, is a 32-bit size.
 */
using System;

namespace Quavilor.Devices.Bluetooth
{
    public struct BLUETOOTH_FIND_RADIO_PARAMS
    {
        public UInt32 dwSize;
    }
}
