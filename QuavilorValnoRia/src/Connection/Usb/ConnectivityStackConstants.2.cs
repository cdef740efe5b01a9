/*
 * Collects compile-time constants for the USB connectivity stack. They give buffer lengths for
 * ids, IPv4 strings, local names, serial numbers, device paths and tags, plus revision numbers for
 * device info, attach, connection and notification structures.
 */
namespace Quavilor.ValnoRia.Connection.Usb
{
    public class ConnectivityStackConstants
    {
        public const int CALLTYPE = 1;
        public const int STACK_UNIQUE_ID_LEN = 64;
        /// <summary>
        /// Sixteen characters fit the longest dotted IPv4 string, 15 characters, plus a terminator.
        /// </summary>
        public const int IPV4_ADDR_STR_LEN = 16;
        public const int MAX_LOCALNAME_LEN = 64;
        public const int MAX_ISERIALNUMBER_LEN = 64;
        public const int MAX_DEVICEPATH_LEN = 256;
        /// <summary>
        /// TAG_MAX_LEN follows MAX_DEVICEPATH_LEN, so changing the device path length changes both.
        /// </summary>
        public const int TAG_MAX_LEN = MAX_DEVICEPATH_LEN;

        public const byte CONN_TYPE_DEFAULT = 1;
        public const byte CONN_DEVICE_INFO_REVISION_1 = 1;
        public const byte CONN_DEVICE_INFO_REVISION_2 = 2;
        public const byte CONN_DEVICE_INFO_REVISION_3 = 3;
        public const byte CONN_APP_ATTACHED_REVISION_1 = 1;
        public const byte CONN_CONNECTION_PARAM_REVISION_1 = 1;
        public const byte CONN_NOTIFICATION_PARAM_REVISION_1 = 1;
    };
}
