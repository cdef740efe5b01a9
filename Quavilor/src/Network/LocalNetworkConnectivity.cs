/*
 * Checks whether a port is in use locally and lists the machine's connections. The port checks
 * read TCP connections and listeners, or UDP listeners, from IPGlobalProperties and match on port
 * number alone, whatever the address. IsPortAvailable needs both protocols free.
 * GetAllActiveConnections runs netstat, parses its text row by row into connection records and
 * looks up each owning process name by PID.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Quavilor.Foundation.Diagnostics;
using Net = System.Net;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

namespace Quavilor.Network
{
    public class LocalNetworkConnectivity
    {
        public static bool IsTcpPortAvailable(int port)
        {
            try
            {
                IPGlobalProperties iPGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                // Established connections are checked before listeners, so a port held only by an
                // outgoing or accepted connection also counts as taken.
                foreach (TcpConnectionInformation connection in iPGlobalProperties.GetActiveTcpConnections())
                {
                    if (connection.LocalEndPoint.Port == port)
                    {
                        LogManager.Instance.Write(string.Format("{0}:{1}", connection.LocalEndPoint.Address, connection.LocalEndPoint.Port));
                        return false;
                    }
                }
                var listenningEndPoints = iPGlobalProperties.GetActiveTcpListeners();
                foreach (var point in listenningEndPoints)
                {
                    if (point.Port == port)
                    {
                        LogManager.Instance.Write(String.Format("{0}:{1} is used now", point.Address, point.Port));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception while reading the tables is logged and the method falls through to
                // true, reporting the port as available.
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return true;
        }

        public static bool IsUdpPortAvailable(int port)
        {
            try
            {
                IPGlobalProperties iPGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var listenningEndPoints = iPGlobalProperties.GetActiveUdpListeners();
                foreach (var point in listenningEndPoints)
                {
                    if (point.Port == port)
                    {
                        LogManager.Instance.Write(String.Format("{0}:{1} is used now", point.Address, point.Port));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return true;
        }

        public static bool IsPortAvailable(int port)
        {
            // Both checks always run; the port counts as available only when neither TCP nor UDP
            // reports it in use.
            bool tcpAvailable = IsTcpPortAvailable(port);
            bool udpAvailable = IsUdpPortAvailable(port);
            if (tcpAvailable && udpAvailable)
                return true;

            return false;
        } 

		public static List<NetworkConnectionInfo> GetAllActiveConnections()
        {
            List<NetworkConnectionInfo> netconnInfoList = new List<NetworkConnectionInfo>();
            try
            {
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    // -a lists all connections and listening ports, -n keeps addresses numeric,
                    // and -o adds the owning PID column the parser reads.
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

                    // Standard output is read to the end before standard error, and both are
                    // joined into one text to parse.
                    string content = stdOutput.ReadToEnd() + stdError.ReadToEnd();

                    string[] rows = Regex.Split(content, "\r\n");
                    foreach (string row in rows)
                    {
                        string[] tokens = Regex.Split(row, "\\s+");
                        if (tokens.Length > 4)
                        {
                            if (tokens[1].Equals("UDP")|| tokens[1].Equals("TCP"))
                            {
                                string localAddress = Regex.Replace(tokens[2], @"\[(.*?)\]", "1.1.1.1");
                                netconnInfoList.Add(new NetworkConnectionInfo
                                {
                                    LocalAddress = tokens[2],
                                    ForeignAddress = tokens[3],
                                    State = tokens[1].Equals("UDP") ? "" : tokens[4],
                                    PID = tokens[1].Equals("UDP") ? tokens[4] : tokens[5],
                                    Port = localAddress.Split(':')[1],
                                    Protocol = localAddress.Contains("1.1.1.1") ? String.Format("{0}v6", tokens[1]) : String.Format("{0}v4", tokens[1]),
                                    ProcessName = tokens[1] == "UDP" ? LookupProcess(Convert.ToInt32(tokens[4])) : LookupProcess(Convert.ToInt32(tokens[5])),
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures go to the console, not the log, and rows parsed before the failure are
                // still returned.
                Console.WriteLine(ex.Message);
            }

            return netconnInfoList;
        }

        private static string LookupProcess(int pid)
        {
            string procName = string.Empty;
            // A PID whose process has exited or cannot be opened yields "-" instead of an
            // exception.
            try { procName = Process.GetProcessById(pid).ProcessName; }
            catch (Exception) { procName = "-"; }
            return procName;
        }
    }
}
