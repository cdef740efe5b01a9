/*
 * Declares the Native Wifi API calls used by WlanClient, together with enums and sequential
 * Unicode structures whose layout must match the native ones for marshalling. The functions return
 * Win32 error codes instead of throwing, so each result goes through ThrowIfError. Memory that the
 * service hands back has to be released with WlanFreeMemory.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.Devices.WiFi
{
    /// <summary>
    /// The Native Wifi API (wlanapi.dll): declarations, enums and structures.
    /// </summary>
    public static class Wlan
    {
        /// <summary>
        /// Passed to WlanOpenHandle as the requested client version; the version the service agrees
        /// to comes back separately.
        /// </summary>
        public const uint ClientVersion = 2;

        /// <summary>
        /// The numbers mirror the native interface states. InterfaceState casts the raw integer
        /// straight to this type, so an unlisted value shows up as a bare number.
        /// </summary>
        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        [Flags]
        public enum WlanProfileFlags
        {
            /// <summary>
            /// Being zero, this value contributes no bits when combined with other flags.
            /// </summary>
            AllUser = 0
        }

        public enum WlanConnectionMode
        {
            Profile = 0
        }

        public enum Dot11BssType
        {
            Any = 3
        }

        /// <summary>
        /// WLAN_REASON_CODE: why a profile or connection was refused.
        /// </summary>
        public enum WlanReasonCode
        {
            Success = 0
        }

        /// <summary>
        /// Opcodes passed to WlanQueryInterface. The values have to equal the native ones, and each
        /// one decides the shape of the data that comes back.
        /// </summary>
        internal enum WlanIntfOpcode
        {
            InterfaceState = 6,
            CurrentConnection = 7
        }

        /// <summary>
        /// With the Unicode character set, the 256 characters are stored inline as UTF-16, 512
        /// bytes, so the structure is 16 + 512 + 4 = 532 bytes, the stride that
        /// WlanClient.Interfaces steps by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string interfaceDescription;
            public WlanInterfaceState isState;
        }

        /// <summary>
        /// The leading members of WLAN_CONNECTION_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionAttributes
        {
            /// <summary>
            /// Only these fields are read; PtrToStructure copies them out of the larger native
            /// block.
            /// </summary>
            public WlanInterfaceState isState;
            public WlanConnectionMode wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WlanConnectionParameters
        {
            public WlanConnectionMode wlanConnectionMode;
            /// <summary>
            /// Marshalled as a pointer to a UTF-16 copy that lives for the duration of the call.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string profile;
            /// <summary>
            /// Connect leaves both pointers at zero, so no SSID and no BSSID list are passed.
            /// </summary>
            public IntPtr dot11SsidPtr;
            public IntPtr desiredBssidListPtr;
            public Dot11BssType dot11BssType;
            public uint flags;
        }

        [DllImport("wlanapi.dll")]
        internal static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanQueryInterface(IntPtr clientHandle, [In] ref Guid interfaceGuid, WlanIntfOpcode opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        /// <summary>
        /// The bool overwrite is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int WlanSetProfile(IntPtr clientHandle, [In] ref Guid interfaceGuid, WlanProfileFlags flags, string profileXml, string allUserProfileSecurity, bool overwrite, IntPtr reserved, out WlanReasonCode reasonCode);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int WlanDeleteProfile(IntPtr clientHandle, [In] ref Guid interfaceGuid, string profileName, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanConnect(IntPtr clientHandle, [In] ref Guid interfaceGuid, [In] ref WlanConnectionParameters connectionParameters, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanDisconnect(IntPtr clientHandle, [In] ref Guid interfaceGuid, IntPtr reserved);

        /// <summary>
        /// Frees the buffers that WlanEnumInterfaces and WlanQueryInterface return.
        /// </summary>
        [DllImport("wlanapi.dll")]
        internal static extern void WlanFreeMemory(IntPtr memory);

        /// <summary>
        /// Throws the Win32 error a Wlan function returned.
        /// </summary>
        internal static void ThrowIfError(int win32ErrorCode)
        {
            // Zero means success; any other value becomes a Win32Exception carrying that code and
            // its system message.
            if (win32ErrorCode != 0)
            {
                throw new System.ComponentModel.Win32Exception(win32ErrorCode);
            }
        }
    }
}
