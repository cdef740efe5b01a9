/*
 * Wraps two native USB connectivity stacks, version 2 and version 1, behind one lazily created
 * instance. For each stack it starts the library, opens the stack, registers for device
 * notifications, lists devices, opens one device and opens a UDP connection on it. OpenUsb tries
 * the version 2 stack first and falls back to version 1, treating the device index as a position
 * across the V2 list followed by the V1 list. Connections from both stacks share one static list,
 * so closing any device clears every tracked connection. Notifications from either stack reach the
 * instance, which defers attach, add and remove handling onto thread-pool timers serialized by a
 * lock on the instance.
 */
namespace Quavilor.ValnoRia.Connection.Usb
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Quavilor.Foundation.Diagnostics;
    using Windows.System.Threading;

    /// <summary>
    /// Class ConnectivityWrapper
    /// </summary>
    public partial class ConnectivityWrapper
    {
        /// <summary>
        /// Stack objects created by OpenUsb and set to null by CloseUsb; the notification handler,
        /// the connection methods and OpenDevice() read them, and they may be null before OpenUsb
        /// or after CloseUsb.
        /// </summary>
        private IConnectivityStack _stackV1;
        private IConnectivityStack _stackV2;

        /// <summary>
        /// Shared by both stacks: each entry carries its Version, so the close methods can pick the
        /// matching stack to close the handle with.
        /// </summary>
        private static List<ConnectivityInfo> Connections = new List<ConnectivityInfo>();

        /// <summary>
        /// Kept in static fields so that Cleanup can pass the same struct, with its callback
        /// delegate, back to StackRegisterNotification with bRegister set to 0 to unregister.
        /// </summary>
        private static CONN_NOTIFICATION_PARAM _notificationParamV1;
        private static CONN_NOTIFICATION_PARAM _notificationParamV2;

        private static ConnectivityWrapper _instance = null;
        /// <summary>
        /// Created on first read and reused afterwards; the static notification callbacks route
        /// every device event through this instance.
        /// </summary>
        public static ConnectivityWrapper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ConnectivityWrapper();
                }

                return _instance;
            }
        }

        /// <summary>Is USB opening</summary>
        public bool IsUsbOpening
        {
            // True only while OpenUsb(int) is running; a second call made during that time returns
            // false and does nothing.
            get;
            private set;
        }

        /// <summary>Open USB device SUID</summary>
        public string OpenedDeviceSuid
        {
            // Set when OpenDevice succeeds and emptied by CloseDevice; HasOpenedDevice and the
            // remove notification compare against it.
            get;
            private set;
        }

        public string OpenedDeviceUsbPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Device counts from the last listing made while opening each stack; OpenUsb uses the V2
        /// count to shift the index given to the V1 stack, and CloseUsb resets both to 0.
        /// </summary>
        private int usbDevicesCountV1 = 0;
        private int usbDevicesCountV2 = 0;

        /// <summary>Set notifica paramter</summary>
        /// <param name="notificationParam">The notifica paramter.</param>
        /// <param name="callback">The callback.</param>
        private void SetNotificationParam(out CONN_NOTIFICATION_PARAM notificationParam, CONN_NOTIFICATION_CALLBACK callback)
        {
            // Header.Size is the marshalled size of the struct, measured at run time rather than
            // fixed.
            notificationParam.Header.Type = 1;
            notificationParam.Header.Revision = 1;
            notificationParam.Header.Size = (ushort)Marshal.SizeOf<CONN_NOTIFICATION_PARAM>();

            // A value of 1 registers the callback; Cleanup sets it to 0 before calling
            // StackRegisterNotification again to unregister.
            notificationParam.bRegister = 1;
            notificationParam.Category = CONN_NOTI_CATEGORY.CONN_NOTI_CATEGORY_DEVICE;
            notificationParam.NotiCallback = callback;
        }

        /// <summary>Check devices are opened</summary>
        private bool HasOpenedDevice()
        {
            bool isOpened = false;

            // A device counts as opened only while OpenedDeviceSuid is non-empty, so clearing it
            // in CloseDevice is what makes this false again.
            if (string.IsNullOrEmpty(this.OpenedDeviceSuid) == false)
            {
                isOpened = true;
            }

            LogManager.Instance.Write("hasOpenedDevice : " + isOpened, "HasOpenedDevice");

            return isOpened;
        }

        /// <summary>Open usb</summary>
        /// <param name="target">The target.</param>
        public bool OpenUsb(int target)
        {
            // Returns true only if a device was opened on one of the two stacks; target is an
            // index across the V2 device list followed by the V1 list.
            LogManager.Instance.Write(string.Format("IsUsbOpening : {0}, Target : {1}", this.IsUsbOpening, target), "OpenUsb");
            bool isOpened = false;

            if (this.IsUsbOpening == false)
            {
                // Check Stack V2 first
                CONN_ERROR errorV2 = CONN_ERROR.CONN_ERROR_FAILURE;
                CONN_ERROR errorV1 = CONN_ERROR.CONN_ERROR_FAILURE;

                // Closes both stacks and resets both device counts first; because CloseUsb also
                // clears IsUsbOpening, the flag is set again only after this call.
                this.CloseUsb();

                this.IsUsbOpening = true;

                // Version 2 is always tried first, and version 1 only runs when V2 reports any
                // error.
                _stackV2 = (IConnectivityStack)new ConnectivityStackV2();
                errorV2 = OpenUsb(_stackV2, target);

                if (errorV2 == CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    //Success Stack V2
                    isOpened = true;
                }
                else
                {
                    LogManager.Instance.Write("errorV2 : " + errorV2, "OpenUsb");

                    _stackV1 = (IConnectivityStack)new ConnectivityStackV1();
                    // Shifts the index past the V2 devices. For example, with 2 V2 devices and
                    // target 3, V2 fails because index 3 is past its last entry 1, and V1 is asked
                    // for index 1. If V2 failed before listing devices, its count is still 0 from
                    // CloseUsb, so the index passes through unchanged.
                    errorV1 = OpenUsb(_stackV1, (target - usbDevicesCountV2));

                    if (errorV1 == CONN_ERROR.CONN_ERROR_NO_ERROR)
                    {
                        // Success Stack V1
                        isOpened = true;
                    }
                    else
                    {
                        LogManager.Instance.Write("errorV1 : " + errorV1, "OpenUsb");
                    }
                }

                this.IsUsbOpening = false;
            }

            return isOpened;
        }

        /// <summary>Open usb</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        /// <param name="target">The target.</param>
        /// <returns>CONN_ERROR.</returns>
        private CONN_ERROR OpenUsb(IConnectivityStack connectivityStack, int target)
        {
            // Runs the steps in order: Startup, StackOpen, register notification, list devices,
            // open the device at target. It stops at the first error, and the failure paths for
            // the first three steps clean up the stack before returning. A null stack yields
            // CONN_ERROR_FAILURE.
            LogManager.Instance.Write("In", "OpenUsb");
            CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;
            if (connectivityStack != null)
            {
                error = connectivityStack.Startup();
                // CONN_ERROR_LIB_ALREADY_STARTED is accepted like success, so a library started
                // earlier does not stop the open.
                if (error != CONN_ERROR.CONN_ERROR_NO_ERROR &&
                    error != CONN_ERROR.CONN_ERROR_LIB_ALREADY_STARTED)
                {
                    LogManager.Instance.Write("Startup Failed : " + error.ToString(), "OpenUsb");
                    Cleanup(connectivityStack);
                    return error;
                }

                IntPtr stackHandle = IntPtr.Zero;
                error = connectivityStack.StackOpen(out stackHandle);
                // The handle is stored before the error check, so Cleanup can see whatever
                // StackOpen wrote.
                connectivityStack.StackHandle = stackHandle;

                if (error != CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    LogManager.Instance.Write("StackOpen Failed : " + error.ToString(), "OpenUsb");
                    Cleanup(connectivityStack);
                    return error;
                }

                // Each version registers through its own static parameter block and callback, so a
                // notification can say which stack it came from.
                if (connectivityStack.Version == 1)
                {
                    SetNotificationParam(out _notificationParamV1, DeviceNotificationCallbackV1);
                    error = connectivityStack.StackRegisterNotification(stackHandle, ref _notificationParamV1);
                }
                else
                {
                    SetNotificationParam(out _notificationParamV2, DeviceNotificationCallbackV2);
                    error = connectivityStack.StackRegisterNotification(stackHandle, ref _notificationParamV2);
                }

                if (error != CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    LogManager.Instance.Write("StackRegisterNotification Failed : " + error.ToString(), "OpenUsb");
                    Cleanup(connectivityStack);
                    return error;
                }

                // When listing fails, GetDeviceList has already cleaned up this stack and returns
                // an empty list, which leads to CONN_ERROR_DEVICE_NOT_EXIST below.
                List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(connectivityStack);
                if (connectivityStack.Version == 1)
                {
                    usbDevicesCountV1 = deviceInfos.Count;
                }
                else
                {
                    usbDevicesCountV2 = deviceInfos.Count;
                }

                // Index check: with 3 devices, target 2 passes (2 >= 2) and opens the third entry,
                // while target 3 gives DEVICE_NOT_EXIST. On that path the stack is left started
                // and registered, so a later notification can still open a device on it.
                if (deviceInfos.Any() && deviceInfos.Count - 1 >= target)
                {
                    OpenDevice(connectivityStack, deviceInfos[target]);
                    // OpenDevice reports no error itself, so success is judged by whether it left
                    // a non-zero device handle on the stack.
                    if (connectivityStack.DeviceHandle == IntPtr.Zero)
                    {
                        error = CONN_ERROR.CONN_ERROR_FAILURE;
                    }
                }
                else
                {
                    LogManager.Instance.Write("No device information", "OpenUsb");
                    error = CONN_ERROR.CONN_ERROR_DEVICE_NOT_EXIST;
                }
            }
            return error;
        }

        /// <summary>Closes the USB.</summary>
        public void CloseUsb()
        {
            // Cleans up V2 before V1, and each Cleanup also closes that stack's device and the
            // shared connection list.
            LogManager.Instance.Write("In", "CloseUsb");

            this.Cleanup(_stackV2);
            this.Cleanup(_stackV1);

            _stackV2 = null;
            _stackV1 = null;

            usbDevicesCountV1 = 0;
            usbDevicesCountV2 = 0;

            this.IsUsbOpening = false;
        }

        /// <summary>Gets the device list.</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        public List<CONN_DEVICE_INFO> GetDeviceList(IConnectivityStack connectivityStack)
        {
            // Returns an empty list for a null stack, after a failed listing, or when the native
            // list pointer is zero.
            List<CONN_DEVICE_INFO> deviceInfos = new List<CONN_DEVICE_INFO>();

            CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;
            int deviceCount = 0;
            IntPtr deviceIntPtr = IntPtr.Zero;

            if (connectivityStack != null)
            {
                // Makes up to three attempts, retrying only on CONN_ERROR_NOT_READY and waiting
                // 500 ms after each such result, including the last. Three NOT_READY results cost
                // about 1.5 seconds on the calling thread and then count as failure.
                for (int idx = 0; idx < 3; idx++)
                {
                    error = connectivityStack.GetDeviceList(out deviceIntPtr, out deviceCount);
                    if (error != CONN_ERROR.CONN_ERROR_NOT_READY)
                    {
                        break;
                    }

                    LogManager.Instance.Write("GetDeviceList Retry", "GetDeviceList");
                    Task.Delay(500).Wait();
                }

                if (error != CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    LogManager.Instance.Write("GetDeviceList Failed : " + error.ToString(), "GetDeviceList");
                    // A failed listing also tears down the whole stack, which closes its device
                    // and stack handle.
                    Cleanup(connectivityStack);
                    return deviceInfos;
                }

                if (deviceIntPtr != IntPtr.Zero)
                {
                    IntPtr currentPtr = deviceIntPtr;

                    // The native result is treated as a contiguous array. With deviceCount 2 and a
                    // marshalled struct size S, entries are read at the start pointer and at the
                    // start pointer plus S.
                    for (int idx = 0; idx < deviceCount; idx++)
                    {
                        CONN_DEVICE_INFO deviceInfo = Marshal.PtrToStructure<CONN_DEVICE_INFO>(currentPtr);
                        deviceInfos.Add(deviceInfo);

                        currentPtr = new IntPtr(currentPtr.ToInt64() + Marshal.SizeOf<CONN_DEVICE_INFO>());
                    }

                    // The entries were copied into managed structs above, so the native list is
                    // freed right after. A failure to free is only logged.
                    error = connectivityStack.GetDeviceListFree(deviceIntPtr);
                    if (error != CONN_ERROR.CONN_ERROR_NO_ERROR)
                    {
                        LogManager.Instance.Write("GetDeviceListFree Failed : " + error.ToString(), "GetDeviceList");
                    }
                }
                LogManager.Instance.Write("deviceInfos Count : " + deviceInfos.Count(), "GetDeviceList");
            }

            return deviceInfos;
        }

        /// <summary>Open connection</summary>
        /// <param name="connectivityInfo">The connectivity information.</param>
        public bool OpenConnection(ref ConnectivityInfo connectivityInfo)
        {
            bool isOpened = false;
            CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;

            // Uses the V2 stack whenever it holds an open device handle, and otherwise the V1
            // stack.
            if (_stackV2.DeviceHandle != IntPtr.Zero)
            {
                error = this.OpenConnection(_stackV2, ref connectivityInfo);
            }
            else
            {
                error = this.OpenConnection(_stackV1, ref connectivityInfo);
            }

            if (error == CONN_ERROR.CONN_ERROR_NO_ERROR)
            {
                isOpened = true;
            }

            return isOpened;
        }

        /// <summary>Open connection</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        /// <param name="connectivityInfo">The connectivity information.</param>
        /// <returns>CONN_ERROR.</returns>
        public CONN_ERROR OpenConnection(IConnectivityStack connectivityStack, ref ConnectivityInfo connectivityInfo)
        {
            LogManager.Instance.Write("In", "OpenConnection");
            CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;

            if (connectivityStack != null)
            {
                IntPtr connectionHandle = IntPtr.Zero;

                // Stamps the stack version into the info so later closes can pick the matching
                // stack.
                connectivityInfo.Version = connectivityStack.Version;
                // Param is passed by ref, so the port logged below is read after ConnectionOpen
                // has had the chance to change it.
                error = connectivityStack.ConnectionOpen(connectivityStack.DeviceHandle, ref connectivityInfo.Param, out connectionHandle);

                if (error != CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    LogManager.Instance.Write("ConnectionOpen Failed : " + error.ToString(), "OpenConnection");
                    return error;
                }
                connectivityInfo.Handle = connectionHandle;
                // Only successful opens are tracked; the info, including its new handle, is added
                // to the shared static list.
                Connections.Add(connectivityInfo);
                LogManager.Instance.Write("actualPort : " + connectivityInfo.Param.Port, "OpenConnection");
            }
            return error;
        }

        /// <summary>Close connections</summary>
        public void CloseConnections()
        {
            if (Connections.Any())
            {
                // Walks backwards because CloseConnection removes the entry from Connections, so
                // lower indices stay valid while the loop runs.
                for (int idx = Connections.Count - 1; idx >= 0; idx--)
                {
                    IConnectivityStack connectivityStack = null;
                    if (Connections[idx].Version == 1)
                    {
                        connectivityStack = _stackV1;
                    }
                    else
                    {
                        connectivityStack = _stackV2;
                    }

                    if (connectivityStack != null)
                    {
                        CloseConnection(connectivityStack, Connections[idx]);
                    }
                }
                // Entries whose stack is null are skipped above without a native close, and Clear
                // drops them too.
                Connections.Clear();
            }
        }

        /// <summary>Close connection</summary>
        /// <param name="port">The port.</param>
        public void CloseConnection(int port)
        {
            // Closes only the first tracked connection with that port; an unknown port does
            // nothing.
            var connection = Connections.FirstOrDefault(x => x.Param.Port == port);
            if (connection != null)
            {
                IConnectivityStack connectivityStack = null;
                if (connection.Version == 1)
                {
                    connectivityStack = _stackV1;
                }
                else
                {
                    connectivityStack = _stackV2;
                }
                CloseConnection(connectivityStack, connection);
            }
        }

        /// <summary>Close connection</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        /// <param name="connection">The connection.</param>
        private void CloseConnection(IConnectivityStack connectivityStack, ConnectivityInfo connection)
        {
            if (connection != null)
            {
                LogManager.Instance.Write("Port : " + connection.Param.Port, "CloseConnection");

                if (connectivityStack != null)
                {
                    // A connection with a zero handle is dropped from the list without a native
                    // close, but nothing is dropped when the stack is null.
                    if (connection.Handle != IntPtr.Zero)
                    {
                        connectivityStack.ConnectionClose(connection.Handle);
                    }
                    Connections.Remove(connection);
                }
            }
        }

        /// <summary>Cleanups the specified connectivity stack.</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        private void Cleanup(IConnectivityStack connectivityStack)
        {
            // Tear-down order: close the device and all connections, unregister the notification,
            // close the stack, then call the stack's own Cleanup. That last call runs even when no
            // stack handle was opened.
            LogManager.Instance.Write("In", "Cleanup");
            if (connectivityStack != null)
            {
                // Close Device
                this.CloseDevice(connectivityStack);

                // Close Stack
                if (connectivityStack.StackHandle != IntPtr.Zero)
                {
                    if (connectivityStack.Version == 1)
                    {
                        _notificationParamV1.bRegister = 0;
                        // The unregister result is not checked; StackClose follows in any case.
                        connectivityStack.StackRegisterNotification(connectivityStack.StackHandle, ref _notificationParamV1);
                    }
                    else
                    {
                        _notificationParamV2.bRegister = 0;
                        connectivityStack.StackRegisterNotification(connectivityStack.StackHandle, ref _notificationParamV2);
                    }
                    connectivityStack.StackClose(connectivityStack.StackHandle);
                    connectivityStack.StackHandle = IntPtr.Zero;
                    LogManager.Instance.Write("StackClose Complete", "Cleanup");
                }

                //cleanup
                connectivityStack.Cleanup();
            }
            LogManager.Instance.Write("Out", "Cleanup");
        }

        /// <summary>Opens the UDP connection.</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        private void OpenUdpConnection(IConnectivityStack connectivityStack)
        {
            LogManager.Instance.Write("In", "OpenUdpConnection");
            // Every opened device gets an outgoing UDP connection on fixed port 45919; its result
            // is discarded.
            ConnectivityInfo connectivity = new ConnectivityInfo(CONN_TYPE.CONN_CONNECT, CONN_PROTO.CONN_PROTO_UDP, 45919);

            this.OpenConnection(connectivityStack, ref connectivity);
        }

        /// <summary>Opens the device.</summary>
        public void OpenDevice()
        {
            // Opens the first listed device on V2 if V2 lists any, and otherwise the first listed
            // device on V1. A listing failure here also cleans up that stack through
            // GetDeviceList.
            if (_stackV2 != null)
            {
                List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(_stackV2);
                if (deviceInfos?.Count > 0)
                {
                    OpenDevice(_stackV2, deviceInfos.FirstOrDefault());
                    return;
                }
            }

            if (_stackV1 != null)
            {
                List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(_stackV1);
                if (deviceInfos?.Count > 0)
                {
                    OpenDevice(_stackV1, deviceInfos.FirstOrDefault());
                    return;
                }
            }
        }

        /// <summary>Opens the device.</summary>
        /// <param name="deviceInstancePath">The device instance path.</param>
        public void OpenDevice(string deviceInstancePath)
        {
            LogManager.Instance.Write("Device Instance Path : " + deviceInstancePath, "OpenDevice");
            // Normalises the path to match DevicePath entries: backslashes become '#' and letters
            // become upper case, so "a\b" becomes "A#B".
            deviceInstancePath = deviceInstancePath.Replace("\\", "#").ToUpper();
            // Both stacks are tried in turn with no early return, and each successful open first
            // closes all shared connections.
            this.OpenDevice(_stackV2, deviceInstancePath);
            this.OpenDevice(_stackV1, deviceInstancePath);
        }

        private void OpenDevice(IConnectivityStack connectivityStack, string deviceInstancePath)
        {
            if (connectivityStack != null)
            {
                var deviceInfos = GetDeviceList(connectivityStack);
                // Matches by substring of DevicePath, and only an entry with a non-empty Suid is
                // opened.
                var deviceInfo = deviceInfos.FirstOrDefault(x => x.DevicePath.Contains(deviceInstancePath));
                if (string.IsNullOrEmpty(deviceInfo.Suid) == false)
                {
                    this.OpenDevice(connectivityStack, deviceInfo);
                    return;
                }
            }
        }

        /// <summary>Open device</summary>
        /// <param name="connectivityStack">The connectivity stack.</param>
        /// <param name="deviceInfo">The device information.</param>
        private void OpenDevice(IConnectivityStack connectivityStack, CONN_DEVICE_INFO deviceInfo)
        {
            // Opens by Suid on this stack's stack handle, after first closing the stack's current
            // device and every tracked connection; a null stack or an empty Suid does nothing.
            LogManager.Instance.Write("In", "OpenDevice");
            CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;

            if (connectivityStack != null && string.IsNullOrEmpty(deviceInfo.Suid) == false)
            {
                // Close Device
                this.CloseDevice(connectivityStack);

                IntPtr deviceHandle = IntPtr.Zero;
                LogManager.Instance.Write("Suid : " + deviceInfo.Suid, "OpenDevice");
                LogManager.Instance.Write("Device Path : " + deviceInfo.DevicePath, "OpenDevice");
                error = connectivityStack.DeviceOpen(connectivityStack.StackHandle, deviceInfo.Suid, out deviceHandle);
                // The handle from DeviceOpen is stored even on failure; OpenUsb(stack, target)
                // tests it for zero to judge success.
                connectivityStack.DeviceHandle = deviceHandle;

                if (error == CONN_ERROR.CONN_ERROR_NO_ERROR)
                {
                    // Suid and path are recorded before the UDP connection opens, so the device
                    // counts as opened even if that connection fails.
                    this.OpenedDeviceSuid = deviceInfo.Suid;
                    this.OpenedDeviceUsbPath = deviceInfo.DevicePath;
                    // Open UDP
                    this.OpenUdpConnection(connectivityStack);
                }
                else
                {
                    LogManager.Instance.Write("DeviceOpen Failed : " + error.ToString(), "OpenDevice");
                }
            }
            LogManager.Instance.Write("Out", "OpenDevice");
        }

        /// <summary>Close device</summary>
        private void CloseDevice(IConnectivityStack connectivityStack)
        {
            // Closes all shared connections first, including those from the other stack, then the
            // device handle, and clears the recorded Suid and path.
            LogManager.Instance.Write("In", "CloseDevice");

            if (connectivityStack != null)
            {
                // Close Connections
                this.CloseConnections();
                LogManager.Instance.Write("CloseConnections Complete", "CloseDevice");

                if (connectivityStack.DeviceHandle != IntPtr.Zero)
                {
                    connectivityStack.DeviceClose(connectivityStack.DeviceHandle);
                    connectivityStack.DeviceHandle = IntPtr.Zero;
                    this.OpenedDeviceSuid = string.Empty;
                    this.OpenedDeviceUsbPath = string.Empty;
                    LogManager.Instance.Write("DeviceClose Complete", "CloseDevice");
                }
            }
            LogManager.Instance.Write("Out", "CloseDevice");
        }
        #region Callback

        /// <summary>
        /// Static entry points for the native registration; each adds its stack version and
        /// forwards to the instance handler.
        /// </summary>
        private static void DeviceNotificationCallbackV1(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param)
        {
            ConnectivityWrapper.Instance.DeviceNotificationCallback(1, Category, Type, Param);
        }

        private static void DeviceNotificationCallbackV2(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param)
        {
            ConnectivityWrapper.Instance.DeviceNotificationCallback(2, Category, Type, Param);
        }

        /// <summary>Devices the notification callback.</summary>
        /// <param name="version">The connectivity stack version.</param>
        /// <param name="category">The category.</param>
        /// <param name="type">The type.</param>
        /// <param name="param">The parameter.</param>
        public void DeviceNotificationCallback(int version, CONN_NOTI_CATEGORY category, CONN_NOTI_TYPE type, IntPtr param)
        {
            // Picks the stack from the version but reads it now; the deferred work below uses this
            // captured stack even if the fields change before it runs. Other notification types
            // are only logged.
            LogManager.Instance.Write("Category " + category.ToString() + " Type : " + type.ToString(), "DeviceNotificationCallback");
            IConnectivityStack connectivityStack = null;
            if (version == 1)
            {
                connectivityStack = _stackV1;
            }
            else
            {
                connectivityStack = _stackV2;
            }

            switch (type)
            {
                case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEATTACH:
                    // On attach, after 50 ms on a thread-pool timer and under the instance lock,
                    // opens the first device this stack lists.
                    ThreadPoolTimer.CreateTimer(c =>
                    {
                        lock (this)
                        {
                            List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(connectivityStack);
                            if (deviceInfos.Any())
                            {
                                this.OpenDevice(connectivityStack, deviceInfos.FirstOrDefault());
                            }
                        }
                    }
                    , TimeSpan.FromMilliseconds(50));
                    break;

                case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEADD:
                    // An add is ignored while any device is recorded as opened.
                    if (this.HasOpenedDevice())
                    {
                        break;
                    }

                    // The device info is copied out of param on the notification thread, before
                    // the work is deferred.
                    var deviceAdd = Marshal.PtrToStructure<CONN_DEVICE_INFO>(param);
                    ThreadPoolTimer.CreateTimer(c =>
                    {
                        lock (this)
                        {
                            // If the notification carried no Suid, the first listed device is used
                            // instead; with an empty list, OpenDevice does nothing.
                            if (string.IsNullOrEmpty(deviceAdd.Suid))
                            {
                                var deviceInfos = GetDeviceList(connectivityStack);
                                deviceAdd = deviceInfos.FirstOrDefault();
                            }

                            this.OpenDevice(connectivityStack, deviceAdd);
                        }
                    }
                    , TimeSpan.FromMilliseconds(50));
                    break;

                case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEREMOVE:
                    // Copied here on the notification thread, as for the add case, before
                    // deferral.
                    var deviceRemove = Marshal.PtrToStructure<CONN_DEVICE_INFO>(param);
                    ThreadPoolTimer.CreateTimer(c =>
                      {
                          lock (this)
                          {
                              // A remove with no Suid closes this stack's device unconditionally.
                              if (string.IsNullOrEmpty(deviceRemove.Suid))
                              {
                                  this.CloseDevice(connectivityStack);
                                  return;
                              }

                              LogManager.Instance.Write("Opened Device SUID : " + this.OpenedDeviceSuid, "DeviceNotificationCallback");
                              LogManager.Instance.Write("Remove Device SUID : " + deviceRemove.Suid, "DeviceNotificationCallback");

                              // Only removal of the recorded device triggers a close, followed by
                              // OpenDevice(), which opens the first device listed by V2 or else by
                              // V1. Removal of any other device is ignored.
                              if (deviceRemove.Suid == OpenedDeviceSuid)
                              {
                                  this.CloseDevice(connectivityStack);
                                  this.OpenDevice();
                              }
                          }
                      }
                      , TimeSpan.FromMilliseconds(50));
                    break;
            }
        }

        #endregion
    }
}
