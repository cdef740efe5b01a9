/*
 * Exposes a native connectivity library through IConnectivityStack using P/Invoke declarations.
 * Each public method writes an "In" entry to the shared log, then passes its arguments to the
 * matching native export and returns that export's CONN_ERROR unchanged, with no checks or
 * retries. Handles pass between calls as opaque IntPtr values. StackOpen's handle goes to
 * StackRegisterNotification and DeviceOpen. DeviceOpen's handle goes to ConnectionOpen, and the
 * connection handle goes to the address and port queries. The class itself holds only the Version,
 * StackHandle and DeviceHandle properties.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Runtime.InteropServices;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public sealed class ConnectivityStackV2 : IConnectivityStack
    {
        /// <summary>
        /// The runtime loads this library at the first call to any extern below, not when the class
        /// is constructed, so a missing DLL surfaces as a DllNotFoundException at that call.
        /// </summary>
        const string ConnectivityLibrary = "ss_conn_lib2.dll";

        //
        // Module
        //
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStartup", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStartup();
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibCleanup", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibCleanup();

        /// <summary>
        /// The pointer returned in DeviceInfo is the one GetDeviceListFree takes back. Reading
        /// Count entries from it needs a native record layout that this class does not define.
        /// </summary>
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
        /// CharSet.Ansi marshals Suid as a null-terminated narrow string in the system ANSI code
        /// page, so characters outside that page may not reach the native side intact.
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
        /// IpAddr is passed by value as a raw pointer, so the caller must supply writable memory of
        /// whatever size the native side expects. Nothing in this class allocates, sizes or frees
        /// it.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetIpAddr", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetIpAddr(IntPtr hConnection, IntPtr IpAddr);
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetPort", CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetPort(IntPtr hConnection, out Int32 Port);

        public int Version
        {
            get;
            set;
        }

        public IntPtr DeviceHandle
        {
            get;
            set;
        }

        public IntPtr StackHandle
        {
            get;
            set;
        }

        public ConnectivityStackV2()
        {
            // Version is fixed at 2 on construction, but the public setter lets any caller
            // overwrite it afterwards.
            Version = 2;
        }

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

        public CONN_ERROR GetDeviceList(out IntPtr deviceInfo, out Int32 count)
        {
            LogManager.Instance.Write("In");
            return ConnlibGetDeviceList(out deviceInfo, out count);
        }

        /// <summary>
        /// Expects the pointer produced by GetDeviceList and forwards it unchanged.
        /// </summary>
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

        /// <summary>
        /// Passing param by ref gives the native side the struct's address, so any fields it writes
        /// are visible in the caller's variable after return.
        /// </summary>
        public CONN_ERROR StackRegisterNotification(IntPtr stack, ref CONN_NOTIFICATION_PARAM param)
        {
            LogManager.Instance.Write("In");
            return ConnlibStackRegisterNotification(stack, ref param);
        }

        public CONN_ERROR DeviceOpen(IntPtr stack, string suid, out IntPtr device)
        {
            LogManager.Instance.Write("In");
            return ConnlibDeviceOpen(stack, suid, out device);
        }

        public CONN_ERROR DeviceClose(IntPtr device)
        {
            LogManager.Instance.Write("In");
            return ConnlibDeviceClose(device);
        }

        /// <summary>
        /// The caller's param is passed by ref in the same way. The new connection handle arrives
        /// through the out argument whatever CONN_ERROR is returned, so callers should check the
        /// code before using it.
        /// </summary>
        public CONN_ERROR ConnectionOpen(IntPtr device, ref CONN_CONNECTION_PARAM param, out IntPtr connection)
        {
            LogManager.Instance.Write("In");
            return ConnlibConnectionOpen(device, ref param, out connection);
        }

        public CONN_ERROR ConnectionClose(IntPtr connection)
        {
            LogManager.Instance.Write("In");
            return ConnlibConnectionClose(connection);
        }

        public CONN_ERROR ConnectionGetIpAddress(IntPtr connection, IntPtr ipAddress)
        {
            LogManager.Instance.Write("In");
            return ConnlibConnectionGetIpAddr(connection, ipAddress);
        }

        /// <summary>
        /// The port value is whatever the native side wrote; this wrapper returns it without
        /// inspecting the error code first.
        /// </summary>
        public CONN_ERROR ConnectionGetPort(IntPtr connection, out Int32 port)
        {
            LogManager.Instance.Write("In");
            return ConnlibConnectionGetPort(connection, out port);
        }
    }
}
