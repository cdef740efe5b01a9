using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Usb
{
    /// <summary>
    /// Types members to allow connecting to v2 Connlib.
    /// </summary>
    /// <seealso cref="Quavilor.ValnoRia.Connection.Usb.IConnectivityStack" />
    public sealed class ConnectivityStackV2 : IConnectivityStack
    {
        #region Fields

        /// <summary>
        /// Same exports as the v1 wrapper but bound to a different DLL, so both versions can be
        /// loaded side by side in one process and picked at runtime via IConnectivityStack.
        /// </summary>
        private const string ConnectivityLibrary = "ss_conn_lib2.dll";

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStartup", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStartup();

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibCleanup", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibCleanup();

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceList", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibGetDeviceList(out IntPtr DeviceInfo, out int Count);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibGetDeviceListFree", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibGetDeviceListFree(IntPtr DeviceInfo);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackOpen", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackOpen(out IntPtr hStack);

        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackClose", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackClose(IntPtr hStack);

        /// <summary>
        /// Param is marshalled as a pointer to a copy valid only for the call; callback delegates
        /// inside it must be rooted by the caller to outlive native use.
        /// </summary>
        [DllImport(ConnectivityLibrary, EntryPoint = "ConnlibStackRegisterNotification", CharSet = CharSet.Ansi)]
        private static extern CONN_ERROR ConnlibStackRegisterNotification(IntPtr hStack,
                                                                          ref CONN_NOTIFICATION_PARAM Param);


        /// <summary>
        /// The suid string is converted to an ANSI null-terminated buffer for the call; characters
        /// outside the system code page are replaced.
        /// </summary>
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
        /// IpAddr must point to a buffer the caller allocated and sized to the native contract; the
        /// library writes into it and the caller frees it.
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

        #endregion

        #region Constructor

        public ConnectivityStackV2()
        {
            // Callers read this value through IConnectivityStack to tell which library the
            // instance is bound to.
            Version = 2;
        }

        #endregion

        #region ConnectivityStackV2 Public Methods

        /// <summary>
        /// Startups ConnectivityStackV2.
        /// </summary>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR Startup()
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibStartup();
        }

        /// <summary>
        /// Cleans up ConnectivityStackV2.
        /// </summary>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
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
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR GetDeviceList(out IntPtr deviceInfo, out int count)
        {
            LogManager.Instance.Write(LogLevel.In);
            // Memory returned in deviceInfo belongs to the library and must be released with
            // GetDeviceListFree, once per successful call.
            return ConnlibGetDeviceList(out deviceInfo, out count);
        }

        /// <summary>
        /// Gets the device list free.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR GetDeviceListFree(IntPtr deviceInfo)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibGetDeviceListFree(deviceInfo);
        }

        /// <summary>
        /// Stacks the open.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR StackOpen(out IntPtr stack)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibStackOpen(out stack);
        }

        /// <summary>
        /// Stacks the close.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR StackClose(IntPtr stack)
        {
            LogManager.Instance.Write(LogLevel.In);
            // Devices and connections opened under this stack handle should be closed first, since
            // their handles derive from it.
            return ConnlibStackClose(stack);
        }

        /// <summary>
        /// Stacks the register notification.
        /// </summary>
        /// <param name="stack">The stack.</param>
        /// <param name="param">The parameter.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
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
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR DeviceOpen(IntPtr stack, string suid, out IntPtr device)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibDeviceOpen(stack, suid, out device);
        }

        /// <summary>
        /// Devices close.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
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
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR ConnectionOpen(IntPtr device, ref CONN_CONNECTION_PARAM param, out IntPtr connection)
        {
            LogManager.Instance.Write(LogLevel.In);
            // Close the returned connection before closing the device it was opened on.
            return ConnlibConnectionOpen(device, ref param, out connection);
        }

        /// <summary>
        /// Connections close.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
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
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR ConnectionGetIpAddress(IntPtr connection, IntPtr ipAddress)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibConnectionGetIpAddr(connection, ipAddress);
        }

        /// <summary>
        /// Connections get port.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="port">The port.</param>
        /// <returns><see cref="CONN_ERROR"/> response.</returns>
        public CONN_ERROR ConnectionGetPort(IntPtr connection, out int port)
        {
            LogManager.Instance.Write(LogLevel.In);
            return ConnlibConnectionGetPort(connection, out port);
        }

        #endregion
    }
}
