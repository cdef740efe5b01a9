/*
 * Declares the managed shapes of the USB connectivity library's types for marshalling: headers,
 * connection and notification parameters, device list entries, the notification callback and the
 * error codes. The structs pass by reference into the IConnectivityStack calls, so their field
 * order and sizes must match the native layout. Enum values are the native numbers and must not be
 * renumbered.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.ValnoRia.Connection.Usb
{
    /// <summary>
    /// Common header that begins every parameter and device info struct here: two single bytes
    /// followed by a 16-bit Size, four bytes in all.
    /// </summary>
    public struct CONN_HEADER
    {
        public byte Type;
        public byte Revision;
        public UInt16 Size;
    }

    /// <summary>
    /// Values 4 and 6 match the IP version numbers.
    /// </summary>
    public enum CONN_FAMILY
    {
        CONN_FAMILY_IPv4 = 4,
        CONN_FAMILY_IPv6 = 6
    }

    public enum CONN_TYPE
    {
        CONN_LISTEN = 1,
        CONN_CONNECT = 2,
        CONN_BIDIRECTION = 3,
        /// <summary>
        /// Names the companion device service uses when it opens a port over the USB link for
        /// the phone to connect to; the native stack knows this as CONN_LISTEN.
        /// </summary>
        CONN_TYPE_USB = CONN_LISTEN,
        /// <summary>
        /// USB is a second alias of CONN_LISTEN; aliases share one value, so the name printed for a
        /// value read back is whichever one the runtime picks.
        /// </summary>
        USB = CONN_LISTEN
    }

    /// <summary>
    /// 6 and 17 are the IP protocol numbers of TCP and UDP.
    /// </summary>
    public enum CONN_PROTO
    {
        CONN_PROTO_TCP = 6,
        CONN_PROTO_UDP = 17,
        /// <summary>
        /// HTTP and a TCP server both run over TCP, the protocol the native stack knows.
        /// </summary>
        CONN_PROTO_HTTP = CONN_PROTO_TCP,
        TCP_SERVER = CONN_PROTO_TCP
    }

    /// <summary>
    /// CharSet.Auto would affect only strings, and no field here is a string, so it leaves the
    /// layout unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CONN_CONNECTION_PARAM
    {
        public CONN_HEADER Header;
        public CONN_TYPE Operation;
        public CONN_FAMILY IpFamily;
        public CONN_PROTO Protocol;
        public Int32 Port;
        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL, not a single byte, which keeps ClientPort at its
        /// native offset.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool DynamicPort;
        public Int32 ClientPort;
    }

    /// <summary>
    /// One entry of the device list that GetDeviceList hands back, and the Param of the device
    /// add and remove notifications. The fixed lengths are those of ConnectivityStackConstants;
    /// strings are single-byte, as the Suid passed to ConnlibDeviceOpen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CONN_DEVICE_INFO
    {
        public CONN_HEADER Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.STACK_UNIQUE_ID_LEN)]
        public string Suid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_DEVICEPATH_LEN)]
        public string DevicePath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_LOCALNAME_LEN)]
        public string LocalName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_ISERIALNUMBER_LEN)]
        public string SerialNumber;
        /// <summary>
        /// Speed follows the four fixed-length strings, so a wrong SizeConst would shift it and
        /// every later entry in the list.
        /// </summary>
        public CONN_USB_DEVICE_SPEED Speed;
    }

    public enum CONN_NOTI_CATEGORY
    {
        CONN_NOTI_CATEGORY_DEVICE = 1,
        CONN_NOTI_CATEGORY_APP = 2
    }

    public enum CONN_NOTI_TYPE
    {
        CONN_NOTI_TYPE_DEVICEADD = 1,
        CONN_NOTI_TYPE_DEVICEREMOVE = 2,
        CONN_NOTI_TYPE_APPATTACH = 3,
        CONN_NOTI_TYPE_DEVICEATTACH = 4
    }

    /// <summary>
    /// Native code calls back through this delegate, so the delegate stored in
    /// CONN_NOTIFICATION_PARAM must stay referenced on the managed side while it is registered;
    /// otherwise the garbage collector can free it while native code still holds the pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CONN_NOTIFICATION_CALLBACK(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CONN_NOTIFICATION_PARAM
    {
        public CONN_HEADER Header;
        /// <summary>
        /// Declared as Int32 rather than bool, so it travels as four bytes with no conversion.
        /// </summary>
        public Int32 bRegister;
        public CONN_NOTI_CATEGORY Category;
        public CONN_NOTIFICATION_CALLBACK NotiCallback;
    }

    /// <summary>
    /// Zero means no error and negative values are failures; the positive values 1 to 5 are
    /// separate status codes.
    /// </summary>
    public enum CONN_ERROR
    {
        CONN_ERROR_NO_ERROR = 0,
        CONN_ERROR_FAILURE = -1,
        CONN_ERROR_NO_MEMORY = -2,
        CONN_ERROR_INVALID_MESSAGE_ID = -3,
        CONN_ERROR_INVALID_PARAMETER = -4,
        CONN_ERROR_INVALID_HANDLE = -5,
        CONN_ERROR_INVALID_VALUE = -6,
        CONN_ERROR_TIMEOUT = -7,
        CONN_ERROR_OPERATION_FAILURE = -8,
        CONN_ERROR_SOCKET_DISCONNECTED = -9,
        CONN_ERROR_SOCKET_FAILURE = -10,
        CONN_ERROR_NOT_EXPECTED_SITUATION = -11,
        CONN_ERROR_NOT_FOUND = -12,
        CONN_ERROR_DEVICE_NOT_EXIST = -13,
        CONN_ERROR_LIB_NOT_STARTED = -14,
        CONN_ERROR_PORT_ERROR = -15,
        CONN_ERROR_SOCKET_EXCEPTION = -16,
        CONN_ERROR_NOT_SUPPORT = -17,
        CONN_ERROR_VERSION_MISMATCH = -18,
        CONN_ERROR_QUEUE_FULL = -19,
        CONN_ERROR_PORT_CLOSED = -20,
        CONN_ERROR_LISTEN_SOCKET_OPEN_FAILURE = -21,
        CONN_ERROR_LISTEN_SOCKET_SETOPTION_FAILURE = -22,
        CONN_ERROR_LISTEN_SOCKET_BIND_FAILURE = -23,
        CONN_ERROR_LISTEN_SOCKET_LISTEN_FAILURE = -24,
        CONN_ERROR_PORT_ALREADY_IN_USED = -25,
        CONN_ERROR_TCP_SOCKET_SETOPTION_FAILURE = -26,
        CONN_ERROR_HANDLE_OPEN_AGAIN = -27,
        CONN_ERROR_INVALID_IOCTL_CMD = -28,
        CONN_ERROR_NOT_EXIST_SERIAL_STRING_DESCRIPTOR = 5,
        CONN_ERROR_LIB_ALREADY_STARTED = 4,
        CONN_ERROR_QUEUE_EMPTY = 3,
        CONN_ERROR_PENDING = 2,
        CONN_ERROR_NOT_READY = 1
    }

    /// <summary>
    /// USB speed classes in rising order, with 0 for unknown.
    /// </summary>
    public enum CONN_USB_DEVICE_SPEED
    {
        ConnUsbUnknownSpeed = 0,
        ConnUsbLowSpeed = 1,
        ConnUsbFullSpeed = 2,
        ConnUsbHighSpeed = 3,
        ConnUsbSuperSpeed = 4,
    }
}
