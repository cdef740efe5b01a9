/*
 * Puts the USB connectivity library behind an interface in which every call returns a CONN_ERROR.
 * The handle calls build on each other. StackOpen yields the stack handle that DeviceOpen takes,
 * and DeviceOpen yields the device handle that ConnectionOpen takes. Each Open has a matching
 * Close, and the list from GetDeviceList is released with GetDeviceListFree.
 */
using System;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public interface IConnectivityStack
    {
        int Version
        {
            get;
            set;
        }

        IntPtr DeviceHandle
        {
            get;
            set;
        }

        IntPtr StackHandle
        {
            get;
            set;
        }

        CONN_ERROR Startup();

        CONN_ERROR Cleanup();

        CONN_ERROR GetDeviceList(out IntPtr deviceInfo, out int count);

        CONN_ERROR GetDeviceListFree(IntPtr deviceInfo);

        CONN_ERROR StackOpen(out IntPtr stack);

        CONN_ERROR StackClose(IntPtr stack);

        CONN_ERROR StackRegisterNotification(IntPtr stack, ref CONN_NOTIFICATION_PARAM param);

        CONN_ERROR DeviceOpen(IntPtr stack, string suid, out IntPtr device);

        CONN_ERROR DeviceClose(IntPtr device);

        CONN_ERROR ConnectionOpen(IntPtr device, ref CONN_CONNECTION_PARAM param, out IntPtr connection);

        CONN_ERROR ConnectionClose(IntPtr connection);

        CONN_ERROR ConnectionGetIpAddress(IntPtr connection, IntPtr ipAddress);

        CONN_ERROR ConnectionGetPort(IntPtr connection, out int port);
    }
}
