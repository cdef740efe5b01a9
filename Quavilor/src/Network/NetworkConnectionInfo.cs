/*
 * Holds one parsed netstat row; every field is kept as text, including PID and Port, and State is
 * empty for UDP rows.
 */
using Quavilor.Foundation.Diagnostics;
using System.Net.NetworkInformation;

namespace Quavilor.Network
{
    public class NetworkConnectionInfo
    {
        public string Protocol { get; set; }
        public string LocalAddress { get; set; }
        public string ForeignAddress { get; set; }
        public string State { get; set; }
        public string PID { get; set; }
        public string Port { get; set; }
        public string ProcessName { get; set; }
    }
}
