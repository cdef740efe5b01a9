using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Usb
{
    /// <summary>
    ///     Types members to allow connecting to v1 Connlib.
    /// </summary>
    public sealed class ConnectivityStackV1 : IConnectivityStack
    {
        #region Fields

        /// <summary>
        /// The file name is resolved by the Windows DLL search at the first call into any import
        /// below, not at construction, so a missing or wrong-bitness DLL surfaces as
        /// DllNotFoundException or BadImageFormatException from whichever method runs first.
        /// </summary>
        private const string ConnectivityLibrary = "ss_conn_lib.dll";

        /// <summary>
        /// CharSet.Ansi only affects string arguments; here that is the suid passed to
        /// ConnlibDeviceOpen, which is marshalled as a null-terminated single-byte string in the
        /// system code page.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStartup", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStartup();

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibCleanup", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibCleanup();

        /// <summary>
        /// On success DeviceInfo points at native memory owned by the library; it must be handed
        /// back through ConnlibGetDeviceListFree and not freed with Marshal methods, and it is only
        /// valid to read Count entries from it.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceList", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibGetDeviceList(out IntPtr DeviceInfo, out int Count);

        /// <summary>
        /// Pass exactly the pointer obtained from ConnlibGetDeviceList; after this call any
        /// structures read from that pointer must no longer be dereferenced.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceListFree", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibGetDeviceListFree(IntPtr DeviceInfo);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackOpen", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackOpen(out IntPtr hStack);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackClose", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackClose(IntPtr hStack);

        /// <summary>
        /// Param is passed by reference, so the native side receives a pointer to a marshalled copy
        /// that lives only for the call; anything it must keep, such as a callback delegate, has to
        /// be kept alive by the caller.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackRegisterNotification", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackRegisterNotification(IntPtr hStack,
                                                                          ref CONN_NOTIFICATION_PARAM Param);


        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibDeviceOpen", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibDeviceOpen(IntPtr hStack, string Suid, out IntPtr hDevice);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibDeviceClose", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibDeviceClose(IntPtr hDevice);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionOpen", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibConnectionOpen(IntPtr hDevice, ref CONN_CONNECTION_PARAM Param,
                                                               out IntPtr hConnection);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionClose", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibConnectionClose(IntPtr hConnection);
        
        /// <summary>
        /// IpAddr is a raw pointer to a caller-owned buffer the library writes into; its size and
        /// format are set by the native contract, so the caller must allocate and later free it.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetIpAddr", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibConnectionGetIpAddr(IntPtr hConnection, IntPtr IpAddr);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibConnectionGetPort", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibConnectionGetPort(IntPtr hConnection, out int Port);

        #endregion

        #region Properties

        /// <summary>
        /// Gets/Sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public int Version { get; set; }

        /// <summary>
        /// Gets/Sets the device handle.
        /// </summary>
        /// <value>
        /// The device handle.
        /// </value>
        public IntPtr DeviceHandle { get; set; }

        /// <summary>
        /// Gets/Sets the stack handle.
        /// </summary>
        /// <value>
        /// The stack handle.
        /// </value>
        public IntPtr StackHandle { get; set; }

        /// <summary>
        /// Gets/Sets the connlib notification parameter.
        /// </summary>
        /// <value>
        /// The connlib notification parameter.
        /// </value>
        public static CONN_NOTIFICATION_PARAM
            NotificationParam { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the version tag that callers can read through IConnectivityStack to tell this v1
        /// wrapper from the v2 one.
        /// </summary>
        public ConnectivityStackV1()
        {
            Version = 1;
        }
        #endregion

        #region ConnectivityStackV1 Public Methods

        /// <summary>
        /// Startups ConnectivityStackV1.
        /// </summary>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR Startup()
        {
            // Every wrapper logs entry before the native call so a hang or crash inside the DLL
            // still leaves a trace of which call was made.
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibStartup();
        }

        /// <summary>
        /// Cleans up ConnectivityStackV1.
        /// </summary>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR Cleanup()
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibCleanup();
        }

        /// <summary>
        /// Gets the device list.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        /// <param name="count">The device Count.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR GetDeviceList(out IntPtr deviceInfo, out int count)
        {
            LogManager.Instance.Write(LogLevel.In);
            // count and deviceInfo are filled by the native call; when the result is not success
            // their values should not be relied on.
            return ConnlibGetDeviceList(out deviceInfo, out count);
        }

        /// <summary>
        /// Gets the device list free.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR GetDeviceListFree(IntPtr deviceInfo)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibGetDeviceListFree(deviceInfo);
        }

        /// <summary>
        /// Stacks the open.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR StackOpen(out IntPtr stack)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibStackOpen(out stack);
        }

        /// <summary>
        /// Stacks the close.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR StackClose(IntPtr stack)
        {
            LogManager.Instance.Write(LogLevel.In);
            // Close connections and devices opened on this stack before closing it, since their
            // handles derive from it.
            return ConnlibStackClose(stack);
        }

        /// <summary>
        /// Stacks the register notification.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <param name="param">The parameter.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR StackRegisterNotification(IntPtr stack, ref CONN_NOTIFICATION_PARAM param)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibStackRegisterNotification(stack, ref param);
        }

        /// <summary>
        /// Devices open.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <param name="suid">The SUID.</param>
        /// <param name="device">The device.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR DeviceOpen(IntPtr stack, string suid, out IntPtr device)
        {
            LogManager.Instance.Write(LogLevel.In);
            // The device handle obtained here depends on the stack handle; the stack must stay
            // open until the device is closed.
            return ConnlibDeviceOpen(stack, suid, out device);
        }

        /// <summary>
        /// Devices close.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR DeviceClose(IntPtr device)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibDeviceClose(device);
        }

        /// <summary>
        /// Connections open.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="param">The parameter.</param>
        /// <param name="connection">The connection.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR ConnectionOpen(IntPtr device, ref CONN_CONNECTION_PARAM param, out IntPtr connection)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibConnectionOpen(device, ref param, out connection);
        }

        /// <summary>
        /// Connections close.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR ConnectionClose(IntPtr connection)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibConnectionClose(connection);
        }

        /// <summary>
        /// Connections get IP address.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="ipAddress">The ipAddress.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR ConnectionGetIpAddress(IntPtr connection, IntPtr ipAddress)
        {
            LogManager.Instance.Write(LogLevel.In);
            // Passes the caller's buffer straight through; no size check is made here.
            return ConnlibConnectionGetIpAddr(connection, ipAddress);
        }

        /// <summary>
        /// Connections get port.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="port">The port.</param>
        /// <returns>
        /// <see cref="CONN_ERROR"/> response.
        /// </returns>
        public CONN_ERROR ConnectionGetPort(IntPtr connection, out int port)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibConnectionGetPort(connection, out port);
        }

        #endregion
    }
}
