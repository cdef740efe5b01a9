/*
 * Builds a CONN_CONNECTION_PARAM of the type ConnectivityStackV1.ConnectionOpen takes by ref,
 * fixing IPv4, no dynamic port and client port 0; Version and Handle are left unset.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.ValnoRia.Connection.Usb
{
    public class ConnectivityInfo
    {
        public CONN_CONNECTION_PARAM Param;

        public int Version { get; set; }

        public IntPtr Handle { get; set; }

        public ConnectivityInfo(CONN_TYPE connectionType, CONN_PROTO protocol, int requestPort)
        {
            this.Param.Header.Type = 1;
            this.Param.Header.Revision = ConnectivityStackConstants.CONN_CONNECTION_PARAM_REVISION_1;
            // The header size is the marshaled size of CONN_CONNECTION_PARAM, so it matches the
            // layout the native side receives.
            this.Param.Header.Size = (UInt16)Marshal.SizeOf<CONN_CONNECTION_PARAM>();
            this.Param.Operation = connectionType;
            this.Param.IpFamily = CONN_FAMILY.CONN_FAMILY_IPv4;
            this.Param.Protocol = protocol;
            this.Param.Port = requestPort;
            this.Param.DynamicPort = false;
            this.Param.ClientPort = 0;
        }
    };
}
