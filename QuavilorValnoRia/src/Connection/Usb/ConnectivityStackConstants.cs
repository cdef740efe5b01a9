/*
 * Holds fixed sizes and structure revision numbers for the native connectivity interop; the Byte
 * revisions go into structure headers, as ConnectivityInfo does with
 * CONN_CONNECTION_PARAM_REVISION_1.
 */
using System;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public class ConnectivityStackConstants
    {
        public const Int32 CALLTYPE = 1;
        public const Int32 STACK_UNIQUE_ID_LEN = 64;
        /// <summary>
        /// 16 fits the longest dotted IPv4 text, 15 characters, plus a terminating null.
        /// </summary>
        public const Int32 IPV4_ADDR_STR_LEN = 16;

        public const Int32 MAX_LOCALNAME_LEN = 64;
        public const Int32 MAX_ISERIALNUMBER_LEN = 64;
        public const Int32 MAX_DEVICEPATH_LEN = 256;

        public const Int32 TAG_MAX_LEN = 256;

        public const Byte CONN_TYPE_DEFAULT = 1;

        public const Byte CONN_DEVICE_INFO_REVISION_1 = 1;
        public const Byte CONN_DEVICE_INFO_REVISION_2 = 2;
        public const Byte CONN_DEVICE_INFO_REVISION_3 = 3;

        public const Byte CONN_APP_ATTACHED_REVISION_1 = 1;

        public const Byte CONN_CONNECTION_PARAM_REVISION_1 = 1;

        public const Byte CONN_NOTIFICATION_PARAM_REVISION_1 = 1;
    }
}
