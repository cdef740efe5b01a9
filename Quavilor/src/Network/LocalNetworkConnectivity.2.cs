/*
 * Checks whether local ports are in use and lists active connections. The availability checks read
 * TCP connections, TCP listeners and UDP listeners from IPGlobalProperties and report a port as
 * free unless some local endpoint uses it. IsPortAvailable requires the port to be free for both
 * protocols. GetAllActiveConnections instead runs netstat, parses its text output column by column
 * into NetworkConnectionInfo rows and resolves each PID to a process name.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Quavilor.Network
{
    public class LocalNetworkConnectivity
    {
        //TCP - UDP 사용여부 확인
        public static bool IsTcpPortAvailable(int port)
        {
            // If reading the tables throws, the error is logged and the port is reported as
            // available.
            try
            {
                IPGlobalProperties info = IPGlobalProperties.GetIPGlobalProperties();
                // Get Active Connections
                foreach (TcpConnectionInformation tcpInfo in info.GetActiveTcpConnections())
                {
                    // Only the local port is compared, so a port counts as used whatever its
                    // address or state; e.g. an established connection from local port 50000 makes
                    // 50000 unavailable.
                    if (tcpInfo.LocalEndPoint.Port == port)
                    {
                        LogManager.Instance.Write(String.Format("{0}:{1}", tcpInfo.LocalEndPoint.Address, tcpInfo.LocalEndPoint.Port));
                        return false;
                    }
                }
                // Get Active Listeners
                foreach (IPEndPoint endPoint in info.GetActiveTcpListeners())
                {
                    if (endPoint.Port == port)
                    {
                        LogManager.Instance.Write(String.Format("{0}:{1} is used now", endPoint.Address, endPoint.Port));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
            return true;
        }

        public static bool IsUdpPortAvailable(int port)
        {
            try
            {
                IPGlobalProperties info = IPGlobalProperties.GetIPGlobalProperties();
                // UDP has no connection table, so only listeners are checked.
                foreach (IPEndPoint endPoint in info.GetActiveUdpListeners())
                {
                    if (endPoint.Port == port)
                    {
                        LogManager.Instance.Write(String.Format("{0}:{1} is used now", endPoint.Address, endPoint.Port));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
            return true;
        }

        public static bool IsPortAvailable(int port)
        {
            // Both checks run before their results are combined, so each one logs its own findings
            // even when TCP already reports the port in use.
            bool tcp = IsTcpPortAvailable(port);
            bool udp = IsUdpPortAvailable(port);
            if (tcp && udp)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static List<NetworkConnectionInfo> GetAllActiveConnections()
        {
            List<NetworkConnectionInfo> ret = new List<NetworkConnectionInfo>();

            try
            {
                using (Process p = new Process())
                {
                    //UWP에서는 netstat를 사용할수 없다.
                    ProcessStartInfo ps = new ProcessStartInfo();
                    // -a lists all connections and listening ports, -n keeps addresses numeric,
                    // and -o adds the owning PID as the last column.
                    ps.Arguments = "-a -n -o";
                    ps.FileName = "netstat.exe";
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;

                    p.StartInfo = ps;
                    p.Start();

                    StreamReader stdOutput = p.StandardOutput;
                    StreamReader stdError = p.StandardError;

                    // Standard output is read to the end before standard error, and the combined
                    // text is parsed, so any error lines are tokenized too and then dropped by the
                    // protocol check.
                    string content = stdOutput.ReadToEnd() + stdError.ReadToEnd();
                    string exitStatus = p.ExitCode.ToString();

                    //Get The Rows
                    string[] rows = Regex.Split(content, "\r\n");
                    // Each row is split on whitespace; a row begins with spaces, so tokens[0] is
                    // empty and protocol, local address, foreign address, state and PID follow at
                    // indexes 1 to 5, while UDP rows have no state, so their PID sits at 4.
                    foreach (string row in rows)
                    {
                        //Split it baby
                        string[] tokens = Regex.Split(row, "\\s+");
                        // More than four tokens are needed so that a UDP row's PID at index 4
                        // exists; header and blank rows fail either this test or the protocol
                        // test.
                        if (tokens.Length > 4)
                        {
                            if (tokens[1].Equals("UDP") || tokens[1].Equals("TCP"))
                            {
                                string localAddress = Regex.Replace(tokens[2], @"\[(.*?)\]", "1.1.1.1");
                                // LocalAddress keeps the original token; only Port and Protocol
                                // use the rewritten form.
                                ret.Add(new NetworkConnectionInfo
                                {
                                    LocalAddress = tokens[2],
                                    ForeignAddress = tokens[3],
                                    State = tokens[1].Equals("UDP") ? "" : tokens[4],
                                    PID = tokens[1].Equals("UDP") ? tokens[4] : tokens[5],
                                    Port = localAddress.Split(':')[1],
                                    Protocol = localAddress.Contains("1.1.1.1") ?
                                                String.Format("{0}v6", tokens[1]) : String.Format("{0}v4", tokens[1]),
                                    ProcessName = tokens[1] == "UDP" ?
                                                  LookupProcess(Convert.ToInt32(tokens[4])) : LookupProcess(Convert.ToInt32(tokens[5]))
                                });
                            }
                        }
                    }

                }
            }
            catch (Exception exc)
            {
                // A failure, such as netstat not starting or a non-numeric PID in Convert.ToInt32,
                // stops parsing; rows added before it are still returned.
                Console.WriteLine(exc.Message);
            }

            return ret;
        }

        /// <summary>
        /// Returns "-" when the PID cannot be resolved, for example when the process has already
        /// exited.
        /// </summary>
        private static string LookupProcess(int pid)
        {
            string procName = string.Empty;
            try
            {
                procName = Process.GetProcessById(pid).ProcessName;
            }
            catch (Exception)
            {
                procName = "-";
            }
            return procName;
        }

    }
}
