/*
 * Lists the local network adapters through the native GetAdaptersInfo call and returns the MAC
 * address of the Wi-Fi Direct virtual adapter. The native result is a linked list of
 * IP_ADAPTER_INFO records in one unmanaged buffer. Each record is copied into a managed struct and
 * reduced to an AdapterInfo, and the buffer is freed before the list is searched. The struct
 * definitions mirror the native layout so that PtrToStructure can read them.
 */
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Collections.Generic;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Network
{
    public class InternetProtocol
    {
        private const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        private const int ERROR_BUFFER_OVERFLOW = 111;
        private const int MAX_ADAPTER_NAME_LENGTH = 256;
        private const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
        private const int MIB_IF_TYPE_OTHER = 1;
        private const int MIB_IF_TYPE_ETHERNET = 6;
        private const int MIB_IF_TYPE_TOKENRING = 9;
        private const int MIB_IF_TYPE_FDDI = 15;
        private const int MIB_IF_TYPE_PPP = 23;
        private const int MIB_IF_TYPE_LOOPBACK = 24;
        private const int MIB_IF_TYPE_SLIP = 28;

        /// <summary>
        /// Marshalled in declaration order, so field order, types and SizeConst values must match
        /// the native record, or every later field is read from the wrong offset.
        /// </summary>
        public struct IP_ADAPTER_INFO
        {
            public IntPtr Next;
            public int ComboIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
            public string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
            public string AdapterDescription;
            public UInt32 AddressLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
            public byte[] Address;
            public int Index;
            public UInt32 Type;
            public UInt32 DhcpEnabled;
            public IntPtr CurrentIpAddress;
            public IP_ADDR_STRING IpAddressList;
            public IP_ADDR_STRING GatewayList;
            public IP_ADDR_STRING DhcpServer;
            public bool HaveWins;
            public IP_ADDR_STRING PrimaryWinsServer;
            public IP_ADDR_STRING SecondaryWinsServer;
            public int LeaseObtained;
            public int LeaseExpires;
        }

        /// <summary>
        /// A fixed 16-character inline string buffer, laid out as in the native record.
        /// </summary>
        public struct IP_ADDRESS_STRING
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Address;
        }

        /// <summary>
        /// One node of a native linked list of address and mask pairs; Next points to the following
        /// node.
        /// </summary>
        public struct IP_ADDR_STRING
        {
            public IntPtr Next;
            public IP_ADDRESS_STRING IpAddress;
            public IP_ADDRESS_STRING IpMask;
            public Int32 Context;
        }

        /// <summary>
        /// The size is passed by reference: on input it holds the buffer size, and on
        /// ERROR_BUFFER_OVERFLOW the call writes back the size it needs.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref Int64 pBufOutLen);

        public static string GetWifiDirectAdapterMac()
        {
            List<AdapterInfo> adapterList = new List<AdapterInfo>();
            // The first attempt sizes the buffer for exactly one adapter record.
            long structSize = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr pArray = Marshal.AllocHGlobal(new IntPtr(structSize));

            int ret = GetAdaptersInfo(pArray, ref structSize);

            if (ret == ERROR_BUFFER_OVERFLOW)
            { // ERROR_BUFFER_OVERFLOW == 111
                // Buffer was too small, reallocate the correct size for the buffer.
                pArray = Marshal.ReAllocHGlobal(pArray, new IntPtr(structSize));
                // Retried once with the size reported by the first call; if this call also fails,
                // ret stays nonzero and the list stays empty.
                ret = GetAdaptersInfo(pArray, ref structSize);
            }

            // Zero means success; any other code frees the buffer and leaves adapterList empty, so
            // the method returns null.
            if (ret == 0)
            {
                // if no error, load the result array.
                IntPtr pEntry = pArray;

                do
                {
                    // PtrToStructure copies the record into managed memory, so the fields stay
                    // valid after the buffer is freed; the switch below maps the numeric interface
                    // type to a label, and unlisted values become "Other/Unknown".
                    AdapterInfo listInfo = new AdapterInfo();
                    // Retrieve the adapter info from the memory address
                    IP_ADAPTER_INFO entry = (IP_ADAPTER_INFO)Marshal.PtrToStructure(pEntry, typeof(IP_ADAPTER_INFO));

                    // Adapter Type
                    switch (entry.Type)
                    {
                        case MIB_IF_TYPE_ETHERNET:
                            listInfo.Type = "Ethernet";
                            break;

                        case MIB_IF_TYPE_TOKENRING:
                            listInfo.Type = "Token Ring";
                            break;

                        case MIB_IF_TYPE_FDDI:
                            listInfo.Type = "FDDI";
                            break;

                        case MIB_IF_TYPE_PPP:
                            listInfo.Type = "PPP";
                            break;

                        case MIB_IF_TYPE_LOOPBACK:
                            listInfo.Type = "Loopback";
                            break;

                        case MIB_IF_TYPE_SLIP:
                            listInfo.Type = "Slip";
                            break;

                        default:
                            listInfo.Type = "Other/Unknown";
                            break;
                    }

                    listInfo.Name = entry.AdapterName;
                    listInfo.Description = entry.AdapterDescription;
                    // Only the first AddressLength bytes of the 8-byte array are used, each as two
                    // uppercase hex digits; e.g. a length of 6 with bytes
                    // 0x00,0x1A,0x2B,0x3C,0x4D,0x5E gives "00:1A:2B:3C:4D:5E".
                    listInfo.MAC = string.Join(":", Enumerable.Range(0, (int)entry.AddressLength).Select(s => string.Format("{0:X2}", entry.Address[s])));

                    adapterList.Add(listInfo);
                    // Get next adapter (if any)
                    pEntry = entry.Next;
                }
                while (pEntry != IntPtr.Zero);
                // Freed only after the walk, since the Next pointers point into this same buffer.
                Marshal.FreeHGlobal(pArray);
            }
            else
            {
                Marshal.FreeHGlobal(pArray);
            }

            foreach (AdapterInfo adapter in adapterList)
            {
                // An exact description match takes priority over the substring match in the second
                // loop, so the unsuffixed adapter wins when both are present.
                if (adapter.Description == "Microsoft Wi-Fi Direct Virtual Adapter")
                {
                    return adapter.MAC;
                }
            }

            //Win10 PC의 경우 Virtual Machine으로 인식되는 경우 "#2", "#3" 등 으로 구분되어 잡힌다.
            //따라서 아래의 코드와 같이 다른 방식의 MAC 체크 로직도 구현한다.
            foreach (AdapterInfo adapter in adapterList)
            {
                if (adapter.Description.Contains("Microsoft Wi-Fi Direct Virtual Adapter"))
                {
                    return adapter.MAC;
                }
            }

            // Null when no adapter description contains the Wi-Fi Direct name or when the native
            // call failed.
            return null;
        }
    }
}
