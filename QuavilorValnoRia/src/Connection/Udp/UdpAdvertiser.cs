/*
 * Sends an encrypted discovery message over UDP and repeats it on a thread-pool timer until a
 * maximum count is reached. With a target address it sends only there; with none, it sends to the
 * directed broadcast address of every local network. StartAdvertising creates the socket on first
 * use, sends once at once and starts the timer. Each tick sends again, and the tick that reaches
 * AdvertisingMaxCount closes the socket and raises EnumerationCompleted. Datagrams arriving on the
 * socket are passed straight to MessageReceived subscribers. The socket and timer fields are the
 * shared state, and StopAdvertising clears both.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Foundation.Diagnostics;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.Security.ExchangeActiveSyncProvisioning;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;

namespace Quavilor.ValnoRia.Connection.Udp
{
    public partial class UdpAdvertiser
    {
        private DatagramSocket _datagramSocket;

        private ThreadPoolTimer _advertisingTimer;

        /// <summary>
        /// Read once when the instance is constructed, so every message this advertiser sends
        /// carries the same values.
        /// </summary>
        private string LocalDeviceId { get; set; } = AuthenticationManager.GetLocalDeviceId();
        private string LocalDeviceName { get; set; } = LocalDeviceInformation.GetLocalDeviceName();

        public event Windows.Foundation.TypedEventHandler<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        public int AdvertisingIntervalSeconds { get; private set; } = 2;

        public int AdvertisingMaxCount { get; private set; } = 15;

        /// <summary>
        /// Null or empty selects broadcast mode; any other value is the single address messages go
        /// to.
        /// </summary>
        public string TargetIp { get; private set; }

        public int PortNumber { get; private set; }

        public event System.EventHandler<EventArgs> EnumerationCompleted;

        public string RemoteDeviceId { get; private set; } = string.Empty;

        public static UdpAdvertiser CreateAdvertiser(int portNumber, string targetIp, string remoteDeviceId, int advertisingIntervalSeconds, int advertisingMaxCount)
        {
            return new UdpAdvertiser(portNumber, targetIp, remoteDeviceId, advertisingIntervalSeconds, advertisingMaxCount);
        }

        public UdpAdvertiser(int portNumber, string targetIp, string remoteDeviceId, int advertisingIntervalSeconds, int advertisingMaxCount)
        {
            PortNumber = portNumber;
            TargetIp = targetIp;
            RemoteDeviceId = remoteDeviceId;
            AdvertisingIntervalSeconds = advertisingIntervalSeconds;
            AdvertisingMaxCount = advertisingMaxCount;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and any failure, including a failed
        /// ConnectAsync, is only logged. A socket exists only between a start and a stop, so a
        /// second call while running skips the immediate send and only restarts the timer.
        /// </summary>
        public async void StartAdvertising()
        {
            try
            {
                LogManager.Instance.Write("TargetIp : " + TargetIp);
                if (_datagramSocket == null)
                {
                    _datagramSocket = new DatagramSocket();
                    if (!string.IsNullOrEmpty(TargetIp))
                    {
                        // Only in targeted mode is the socket connected to the target and port; in
                        // broadcast mode it stays unconnected, and each send names its own
                        // destination.
                        await _datagramSocket.ConnectAsync(new HostName(TargetIp), PortNumber.ToString());                       
                    }
                    _datagramSocket.MessageReceived += _datagramSocket_MessageReceived;
                    BroadcastMessage();
                }
                // Runs on every call, also when the socket already existed; StartAdvertisingTimer
                // cancels any earlier timer first.
                StartAdvertisingTimer();
            }
            catch (Exception e)
            {
                LogManager.Instance.WriteException(e);
            }
        }

        /// <summary>
        /// Stops the periodic sending and closes the socket; StartAdvertising opens a new one.
        /// </summary>
        public void StopAdvertising()
        {
            LogManager.Instance.Write("In");

            StopAdvertisingTimer();

            if (_datagramSocket != null)
            {
                _datagramSocket.MessageReceived -= _datagramSocket_MessageReceived;
                _datagramSocket.Dispose();
                // Nulling the field lets the next StartAdvertising create a new socket and send an
                // immediate message again.
                _datagramSocket = null;
            }
        }

        /// <summary>
        /// A failure while enumerating host names stops the periodic timer but leaves the socket
        /// open.
        /// </summary>
        private void BroadcastMessage()
        {
            LogManager.Instance.Write("In");
            try
            {
                if (string.IsNullOrEmpty(TargetIp))
                {
                    foreach (HostName hostName in NetworkInformation.GetHostNames())
                    {
                        var broadcastAddress = GetBroadcastAddress(hostName);
                        SendMessage(broadcastAddress);
                    }
                }
                else
                {
                    SendMessage(TargetIp);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);

                StopAdvertisingTimer();
            }
        }

        /// <summary>
        /// Each call builds a new message, opens an output stream to the address and port, and
        /// flushes the encrypted bytes with StoreAsync before both are disposed. Sends to several
        /// addresses run without waiting for each other, and an empty address is skipped.
        /// </summary>
        private async void SendMessage(string ipAddress)
        {
            try
            {
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    LogManager.Instance.Write("ipAddress : " + ipAddress);

                    var advertisingMessage = new UdpAdvertisingMessage(LocalDeviceId, RemoteDeviceId, LocalDeviceName);

                    HostName remoteHostName = new HostName(ipAddress);
                    using (IOutputStream outputStream = await _datagramSocket.GetOutputStreamAsync(remoteHostName, PortNumber.ToString()))
                    {
                        using (DataWriter writer = new DataWriter(outputStream))
                        {
                            var result = advertisingMessage.ToEncryptedBytes();
                            writer.WriteBytes(result);
                            await writer.StoreAsync();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.WriteException(e);
            }
        }

        private void StartAdvertisingTimer()
        {
            LogManager.Instance.Write("In");

            StopAdvertisingTimer();

            // The count check runs before each send. With a maximum of 15 and an interval of 2
            // seconds, the 15th tick, about 30 seconds after start, closes the socket and raises
            // EnumerationCompleted on a thread-pool thread.
            int count = 1;
            _advertisingTimer = ThreadPoolTimer.CreatePeriodicTimer((x) =>
            {
                if (count >= AdvertisingMaxCount)
                {
                    StopAdvertising();
                    EnumerationCompleted?.Invoke(this, new EventArgs());
                }

                BroadcastMessage();
                count++;
            }, TimeSpan.FromSeconds(AdvertisingIntervalSeconds));
        }

        private void StopAdvertisingTimer()
        {
            LogManager.Instance.Write("In");

            if (_advertisingTimer != null)
            {
                _advertisingTimer.Cancel();
                _advertisingTimer = null;
            }
        }

        #region Helpers

        /// <summary>
        /// Returns the directed broadcast address as text, or an empty string when the host name
        /// has no IP information or is neither IPv4 nor IPv6. It also returns an empty string when
        /// any step throws, such as Value on a missing prefix length. BroadcastMessage relies on
        /// SendMessage skipping that empty string.
        /// </summary>
        private string GetBroadcastAddress(HostName hostName)
        {
            LogManager.Instance.Write("hostName : " + hostName);
            var broadcastAddress = string.Empty;
            try
            {
                if (hostName != null && hostName.IPInformation != null)
                {
                    int prefixLength = hostName.IPInformation.PrefixLength.Value;
                    System.Net.IPAddress subnetMask = null;
                    switch (hostName.Type)
                    {
                        case HostNameType.Ipv4:
                            subnetMask = GetIpv4SubnetMask(prefixLength);
                            break;
                        case HostNameType.Ipv6:
                            subnetMask = GetIpv6SubnetMask(prefixLength);
                            break;
                    }
                    if (subnetMask != null)
                    {
                        System.Net.IPAddress.TryParse(hostName.DisplayName, out var address);
                        broadcastAddress = GetBroadcastAddress(address, subnetMask).ToString();
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.WriteException(e);
            }
            return broadcastAddress;
        }

        private System.Net.IPAddress GetBroadcastAddress(System.Net.IPAddress address, System.Net.IPAddress subnetMask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] subnetBytes = subnetMask.GetAddressBytes();
            if (addressBytes.Length != subnetBytes.Length)
            {
                throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");
            }
            byte[] resultBytes = new byte[addressBytes.Length];
            for (int k = 0; k < resultBytes.Length; k++)
            {
                resultBytes[k] = (byte)(addressBytes[k] | (subnetBytes[k] ^ 255));
            }
            return new System.Net.IPAddress(resultBytes);
        }

        private System.Net.IPAddress GetIpv4SubnetMask(int prefixLength)
        {
            return GetSubnetMask(prefixLength, 32);
        }

        private System.Net.IPAddress GetIpv6SubnetMask(int prefixLength)
        {
            return GetSubnetMask(prefixLength, 128);
        }

        /// <summary>
        /// Builds a mask of maxPrefixLength/8 bytes whose first prefixLength bits are 1. Whole
        /// bytes before the prefix end are 255 and bytes after it are 0. The byte holding the
        /// boundary is a string of ones padded with zeros, parsed as binary. For a prefix of 20 in
        /// 32 bits, the result is 255, 255, 11110000 (240) and 0, giving 255.255.240.0.
        /// </summary>
        private System.Net.IPAddress GetSubnetMask(int prefixLength, int maxPrefixLength)
        {
            // Prefix lengths below 2 and widths above 128 bits throw ArgumentException, which the
            // host-name overload catches, returning an empty string.
            if (prefixLength < 2 || maxPrefixLength > 128)
            {
                throw new System.ArgumentException("Number of hosts is to large for IPv4");
            }
            int maxQuadsLength = maxPrefixLength / 8;
            byte[] bytes = new byte[maxQuadsLength];
            for (int i = 0; i < maxQuadsLength; i++)
            {
                if (i * 8 + 8 <= prefixLength)
                {
                    bytes[i] = 255;
                }
                else if (i * 8 > prefixLength)
                {
                    bytes[i] = 0;
                }
                else
                {
                    // When the prefix ends on a byte boundary, such as 24, byte 3 lands here with
                    // num 0 and becomes 00000000.
                    int num = prefixLength - i * 8;
                    var stringbinReplacement = string.Empty.PadLeft(num, '1').PadRight(8, '0');
                    bytes[i] = Convert.ToByte(stringbinReplacement, 2);
                }
            }
            return new System.Net.IPAddress(bytes);
        }

        #endregion

        /// <summary>
        /// Forwards incoming datagrams to the subscribers of MessageReceived.
        /// </summary>
        /// <param name="sender">The socket.</param>
        /// <param name="args">The event arguments for the MessageReceived event.</param>
        private void _datagramSocket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            LogManager.Instance.Write("In");
            MessageReceived?.Invoke(sender, args);
        }
    }
}
