/*
 * Builds a CONN_CONNECTION_PARAM for an IPv4 connection with a caller-chosen operation, protocol
 * and port. Version and Handle are left for the caller to set.
 */
namespace Quavilor.ValnoRia.Connection.Usb
{
    public class ConnectivityInfo
    {
        public int Version
        {
            get;
            set;
        }

        public nint Handle
        {
            get;
            set;
        }

        public CONN_CONNECTION_PARAM Param;

        public ConnectivityInfo(CONN_TYPE connectionType, CONN_PROTO protocol, int requestPort)
        {
            Param.Header.Type = 1;
            Param.Header.Revision = 1;
            // The header size is the marshaled unmanaged size of the struct, narrowed to ushort.
            Param.Header.Size = (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(CONN_CONNECTION_PARAM));

            Param.Operation = connectionType;

            Param.IpFamily = CONN_FAMILY.CONN_FAMILY_IPv4;
            Param.Protocol = protocol;
            Param.Port = requestPort;
            // The requested port is used as a fixed port. Dynamic port selection is off and
            // ClientPort is 0.
            Param.DynamicPort = false;
            Param.ClientPort = 0;
        }
    };
}
