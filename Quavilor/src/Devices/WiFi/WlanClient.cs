/*
 * Opens a client handle to the WLAN service in the constructor and lets callers list interfaces,
 * query their state, store or delete profiles, and connect or disconnect. Each WlanInterface keeps
 * its interface GUID and reaches back to its owning client for the handle, so it works only until
 * that client is disposed. Every native call is checked by Wlan.ThrowIfError. Every buffer the
 * service returns is copied into managed values and freed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quavilor.Devices.WiFi
{
    /// <summary>
    /// A session with the WLAN service and the Wi-Fi interfaces it manages.
    /// </summary>
    public class WlanClient : IDisposable
    {
        /// <summary>
        /// Zero once disposed; all interface calls pass this handle to the native functions.
        /// </summary>
        private IntPtr _clientHandle;

        public WlanClient()
        {
            uint negotiatedVersion;
            // A failure throws from the constructor, so an instance always starts with an open
            // handle.
            Wlan.ThrowIfError(Wlan.WlanOpenHandle(Wlan.ClientVersion, IntPtr.Zero, out negotiatedVersion, out _clientHandle));
        }

        /// <summary>
        /// The Wi-Fi interfaces present now.
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                IntPtr list;
                Wlan.ThrowIfError(Wlan.WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out list));
                try
                {
                    // The list begins with a 32-bit count and a second 32-bit value, so items
                    // start 8 bytes in. With 532-byte items, item 1 sits at offset 8 + 532 = 540.
                    int count = Marshal.ReadInt32(list);
                    int size = Marshal.SizeOf(typeof(Wlan.WlanInterfaceInfo));
                    var interfaces = new WlanInterface[count];
                    for (int i = 0; i < count; i++)
                    {
                        // PtrToStructure copies each item, so the buffer can be freed before the
                        // interfaces are used.
                        var info = (Wlan.WlanInterfaceInfo)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8 + (long)i * size), typeof(Wlan.WlanInterfaceInfo));
                        interfaces[i] = new WlanInterface(this, info);
                    }
                    return interfaces;
                }
                finally
                {
                    // Runs even when a copy throws, so the native list is always released.
                    Wlan.WlanFreeMemory(list);
                }
            }
        }

        public void Dispose()
        {
            // Clearing the handle makes a second Dispose do nothing.
            if (_clientHandle != IntPtr.Zero)
            {
                Wlan.WlanCloseHandle(_clientHandle, IntPtr.Zero);
                _clientHandle = IntPtr.Zero;
            }
        }

        public class WlanInterface
        {
            private readonly WlanClient _client;
            /// <summary>
            /// Not readonly because every native call takes the GUID by ref, and a readonly field
            /// can't be passed that way here.
            /// </summary>
            private Guid _interfaceGuid;
            private readonly string _description;

            internal WlanInterface(WlanClient client, Wlan.WlanInterfaceInfo info)
            {
                _client = client;
                _interfaceGuid = info.interfaceGuid;
                _description = info.interfaceDescription;
            }

            public string InterfaceDescription { get { return _description; } }

            /// <summary>
            /// The name of the network connection ("Wi-Fi") of this interface.
            /// </summary>
            public string InterfaceName
            {
                get
                {
                    // The GUID in braces form is matched case-insensitively against each
                    // NetworkInterface.Id. With no match, the name is an empty string.
                    string id = _interfaceGuid.ToString("B");
                    return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;
                }
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get { return (Wlan.WlanInterfaceState)QueryInt(Wlan.WlanIntfOpcode.InterfaceState); }
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    int size;
                    IntPtr data;
                    int valueType;
                    Wlan.ThrowIfError(Wlan.WlanQueryInterface(_client._clientHandle, ref _interfaceGuid, Wlan.WlanIntfOpcode.CurrentConnection, IntPtr.Zero, out size, out data, out valueType));
                    try
                    {
                        // The data is read as WlanConnectionAttributes, and the finally frees the
                        // buffer after the copy is taken.
                        return (Wlan.WlanConnectionAttributes)Marshal.PtrToStructure(data, typeof(Wlan.WlanConnectionAttributes));
                    }
                    finally
                    {
                        Wlan.WlanFreeMemory(data);
                    }
                }
            }

            private int QueryInt(Wlan.WlanIntfOpcode opCode)
            {
                int size;
                IntPtr data;
                int valueType;
                Wlan.ThrowIfError(Wlan.WlanQueryInterface(_client._clientHandle, ref _interfaceGuid, opCode, IntPtr.Zero, out size, out data, out valueType));
                try
                {
                    // Used for opcodes whose data is a single 32-bit value, such as the interface
                    // state.
                    return Marshal.ReadInt32(data);
                }
                finally
                {
                    Wlan.WlanFreeMemory(data);
                }
            }

            /// <summary>
            /// Stores a profile given as XML; returns why the service refused it, or Success.
            /// </summary>
            public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                Wlan.WlanReasonCode reasonCode;
                // A null all-user security string is passed. The reason code is returned only when
                // the call itself succeeds, since a nonzero result throws first.
                Wlan.ThrowIfError(Wlan.WlanSetProfile(_client._clientHandle, ref _interfaceGuid, flags, profileXml, null, overwrite, IntPtr.Zero, out reasonCode));
                return reasonCode;
            }

            public void DeleteProfile(string profileName)
            {
                Wlan.ThrowIfError(Wlan.WlanDeleteProfile(_client._clientHandle, ref _interfaceGuid, profileName, IntPtr.Zero));
            }

            /// <summary>
            /// Starts connecting with a stored profile and returns at once.
            /// </summary>
            public void Connect(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, string profile)
            {
                // The service gets only the mode, profile and BSS type; the flags and both
                // pointers stay zero.
                var parameters = new Wlan.WlanConnectionParameters
                {
                    wlanConnectionMode = connectionMode,
                    profile = profile,
                    dot11BssType = bssType
                };
                Wlan.ThrowIfError(Wlan.WlanConnect(_client._clientHandle, ref _interfaceGuid, ref parameters, IntPtr.Zero));
            }

            /// <summary>
            /// Connects and waits up to connectTimeout milliseconds; true once the interface is
            /// connected with that profile.
            /// </summary>
            public bool ConnectSynchronously(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, string profile, int connectTimeout)
            {
                Connect(connectionMode, bssType, profile);
                var watch = Stopwatch.StartNew();
                // Polls every 100 ms until the interface reports Connected with this profile name;
                // the profile is queried only once the state is Connected. A timeout of 3000
                // allows about 30 polls. A timeout of 0 or less returns false straight after
                // Connect has started, and that attempt keeps running.
                while (watch.ElapsedMilliseconds < connectTimeout)
                {
                    if (InterfaceState == Wlan.WlanInterfaceState.Connected && CurrentConnection.profileName == profile)
                    {
                        return true;
                    }
                    Thread.Sleep(100);
                }
                return false;
            }

            public void Disconnect()
            {
                Wlan.ThrowIfError(Wlan.WlanDisconnect(_client._clientHandle, ref _interfaceGuid, IntPtr.Zero));
            }
        }
    }
}
