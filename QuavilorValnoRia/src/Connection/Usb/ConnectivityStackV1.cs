/*
 * Binds the exported functions of the native connectivity library through P/Invoke and exposes
 * them as the version 1 IConnectivityStack. Each method writes an "In" log entry and returns the
 * native CONN_ERROR unchanged; no result is checked here, so callers must check it. Handles come
 * back as raw IntPtr values that the caller owns and pairs with the matching release call:
 * GetDeviceList with GetDeviceListFree, StackOpen with StackClose, DeviceOpen with DeviceClose,
 * ConnectionOpen with ConnectionClose. The parameters chain the handles: a stack handle opens a
 * device, a device handle opens a connection, and a connection handle is queried for its address
 * and port.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public sealed class ConnectivityStackV1 : IConnectivityStack
    {
        #region DLL Desclaration
        /// <summary>
        /// The library is loaded at the first call to any import, so if it is missing the failure
        /// appears then, not at construction.
        /// </summary>
        private const string ConnectivityLibrary = "ss_conn_lib.dll";

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStartup", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStartup();                                                      // Ready to use connection from other device and AP.

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibCleanup", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibCleanup();                                                      // It release all remained connections. It should be called to clean up before program terminates
        
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceList", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibGetDeviceList(out IntPtr DeviceInfo, out Int32 Count);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceListFree", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibGetDeviceListFree(IntPtr DeviceInfo);
        
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackOpen", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackOpen(out IntPtr hStack);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackClose", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackClose(IntPtr hStack);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackRegisterNotification", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackRegisterNotification(IntPtr hStack, ref CONN_NOTIFICATION_PARAM Param);

        /// <summary>
        /// With CharSet.Ansi, the suid string is marshaled as a null-terminated ANSI char pointer.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibDeviceOpen", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibDeviceOpen(IntPtr hStack, string Suid, out IntPtr hDevice);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibDeviceClose", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibDeviceClose(IntPtr hDevice);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionOpen", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionOpen(IntPtr hDevice, ref CONN_CONNECTION_PARAM Param, out IntPtr hConnection);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionClose", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionClose(IntPtr hConnection);

        /// <summary>
        /// IpAddr is an input pointer, not an out value: the caller supplies the unmanaged memory
        /// and owns it.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetIpAddr", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetIpAddr(IntPtr hConnection, IntPtr IpAddr);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetPort", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetPort(IntPtr hConnection, out Int32 Port);
        #endregion

        #region Properties
        /// <summary>
        /// Static, so every instance shares it. A property cannot be passed by ref, so callers copy
        /// it to a local before StackRegisterNotification and copy it back to keep any changes.
        /// </summary>
        public static CONN_NOTIFICATION_PARAM NotificationParam { get; set; }
        #endregion

        #region Constructor
        public ConnectivityStackV1()
            : base()
        {
            // Marks this as the version 1 stack; the setter is public, so other code can change
            // the value afterwards.
            this.Version = 1;
        }
        #endregion

        #region IConnectivityStack Implementaion
        public int Version
        {
            get;
            set;
        }

        /// <summary>
        /// DeviceHandle and StackHandle are plain storage; nothing in this class assigns them, and
        /// the methods below take their handles as arguments instead.
        /// </summary>
        public IntPtr DeviceHandle { get; set; }

        public IntPtr StackHandle { get; set; }

        public CONN_ERROR Startup()
        {
            LogManager.Instance.Write("In");
            return ConnlibStartup();
        }

        public CONN_ERROR Cleanup()
        {
            LogManager.Instance.Write("In");
            return ConnlibCleanup();
        }

        public CONN_ERROR GetDeviceList(out IntPtr deviceInfo, out int count)
        {
            LogManager.Instance.Write("In");
            // On success deviceInfo points to native memory holding count entries; pass the same
            // pointer to GetDeviceListFree when finished reading it.
            return ConnlibGetDeviceList(out deviceInfo, out count);
        }

        public CONN_ERROR GetDeviceListFree(IntPtr deviceInfo)
        {
            LogManager.Instance.Write("In");
            return ConnlibGetDeviceListFree(deviceInfo);
        }

        public CONN_ERROR StackOpen(out IntPtr stack)
        {
            LogManager.Instance.Write("In");
            return ConnlibStackOpen(out stack);
        }

        public CONN_ERROR StackClose(IntPtr stack)
        {
            LogManager.Instance.Write("In");
            return ConnlibStackClose(stack);
        }

        public CONN_ERROR StackRegisterNotification(IntPtr stack, ref CONN_NOTIFICATION_PARAM param)
        {
            LogManager.Instance.Write("In");
            // param is passed by reference, so the native call sees the caller's struct, and any
            // values it writes back land there.
            return (ConnlibStackRegisterNotification(stack, ref param));
        }

        public CONN_ERROR DeviceOpen(IntPtr stack, string suid, out IntPtr device)
        {
            LogManager.Instance.Write("In");
            return (ConnlibDeviceOpen(stack, suid, out device));
        }

        public CONN_ERROR DeviceClose(IntPtr device)
        {
            LogManager.Instance.Write("In");
            return (ConnlibDeviceClose(device));
        }

        public CONN_ERROR ConnectionOpen(IntPtr device, ref CONN_CONNECTION_PARAM param, out IntPtr connection)
        {
            LogManager.Instance.Write("In");
            // The connection handle returned here is the one ConnectionGetIpAddress,
            // ConnectionGetPort and ConnectionClose take.
            return (ConnlibConnectionOpen(device, ref param, out connection));
        }

        public CONN_ERROR ConnectionClose(IntPtr connection)
        {
            LogManager.Instance.Write("In");
            return (ConnlibConnectionClose(connection));
        }

        public CONN_ERROR ConnectionGetIpAddress(IntPtr connection, IntPtr ipAddress)
        {
            LogManager.Instance.Write("In");
            return (ConnlibConnectionGetIpAddr(connection, ipAddress));
        }

        public CONN_ERROR ConnectionGetPort(IntPtr connection, out int port)
        {
            LogManager.Instance.Write("In");
            // port is an out Int32 filled in by the native side.
            return (ConnlibConnectionGetPort(connection, out port));
        }
        #endregion
    }
}
