/*
 * Discovers peers over UDP: an optional socket bound to the receiving port and the UdpAdvertiser
 * both feed datagrams into one handler, which parses each into ConnectionInformation, stamps it
 * with the sender's address and raises Added. Instances come only from CreateWatcher, which builds
 * the advertiser up front, and StartWatcher must then be called to bind and begin advertising. The
 * advertiser's EnumerationCompleted is re-raised as this watcher's own.
 */
using System;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Udp
{
    public class UdpWatcher : IConnectionWatcher
    {
        /// <summary>
        /// Defaults for CreateWatcher, passed to UdpAdvertiser.CreateAdvertiser as
        /// advertisingIntervalSeconds and advertisingMaxCount.
        /// </summary>
        private const int DefaultAdvertisingIntervalSeconds = 2;
        private const int DefaultAdvertisingMaxCount = 15;

        private DatagramSocket _datagramSocket;
        public int AdvertisingPortNumber { get; private set; }
        public int ReceivingPortNumber { get; private set; }
        public UdpAdvertiser UdpAdvertiser { get; private set; }

        public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        public event TypedEventHandler<IConnectionWatcher, Object> Stopped;
        public event TypedEventHandler<IConnectionWatcher, Object> EnumerationCompleted;

        private UdpWatcher(int receivingPortNumber,
            int advertisingPortNumber,
            string targetIp,
            string remoteDeviceId,
            int advertisingIntervalSeconds,
            int advertisingMaxCount)
        {
            this.ReceivingPortNumber = receivingPortNumber;
            this.AdvertisingPortNumber = advertisingPortNumber;
            this.UdpAdvertiser = UdpAdvertiser.CreateAdvertiser(advertisingPortNumber, targetIp, remoteDeviceId, advertisingIntervalSeconds, advertisingMaxCount);
        }

        public static IConnectionWatcher CreateWatcher(int receivingPortNumber, int advertisingPortNumber, string targetIp, string remoteDeviceId = "", int advertisingIntervalSeconds = DefaultAdvertisingIntervalSeconds, int advertisingMaxCount = DefaultAdvertisingMaxCount)
        {
            return new UdpWatcher(receivingPortNumber, advertisingPortNumber, targetIp, remoteDeviceId, advertisingIntervalSeconds, advertisingMaxCount);
        }

        /// <summary>
        /// Declared async void, so callers cannot await the binding and errors are only logged. A
        /// receiving port of 0 skips the socket and leaves discovery to messages the advertiser
        /// reports; an existing socket is not rebound.
        /// </summary>
        public async void StartWatcher()
        {
            LogManager.Instance.Write("In");

            try
            {
                if (_datagramSocket == null && ReceivingPortNumber != 0)
                {
                    _datagramSocket = new DatagramSocket();
                    _datagramSocket.MessageReceived += _datagramSocket_MessageReceived;
                    await _datagramSocket.BindServiceNameAsync(ReceivingPortNumber.ToString());
                }

                if (UdpAdvertiser != null)
                {
                    // Messages the advertiser receives go through the same handler as the
                    // socket's, so both sources produce identical Added events.
                    UdpAdvertiser.MessageReceived += _datagramSocket_MessageReceived;
                    UdpAdvertiser.EnumerationCompleted += _udpAdvertiser_EnumerationCompleted;
                    UdpAdvertiser.StartAdvertising();
                }

            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Returns null for null data, for bytes UdpAdvertisingMessage.Create rejects, or on any
        /// exception.
        /// </summary>
        public ConnectionInformation GetConnectionInformation(byte[] data)
        {
            LogManager.Instance.Write();

            UdpAdvertisingMessage advertisingMessage = null;
            ConnectionInformation connectionInformation = null;

            try
            {                
                if (data != null)
                {
                    advertisingMessage = UdpAdvertisingMessage.Create(data);
                    if (advertisingMessage != null)
                    {
                        ConnectionDeviceType type = ConnectionDeviceType.Phone;
                        // A failed parse leaves 0, and the cast always replaces the Phone default:
                        // "2" gives (ConnectionDeviceType)2 and "x" gives (ConnectionDeviceType)0.
                        int.TryParse(advertisingMessage.DeviceType, out int device);
                        type = (ConnectionDeviceType)device;
                        connectionInformation = new ConnectionInformation(advertisingMessage.DeviceId,
                           advertisingMessage.DeviceName,
                           advertisingMessage.DeviceIp,
                           type,
                           ConnectionKind.Udp,
                           advertisingMessage.PortNumber,
                           advertisingMessage.NotificationPortNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return connectionInformation;
        }

        private void _datagramSocket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            LogManager.Instance.Write();

            try
            {
                if (args != null)
                {
                    using (DataReader dataReader = args.GetDataReader())
                    {
                        // Sized to every byte still unconsumed, so the parser receives the whole
                        // datagram.
                        byte[] data = new byte[dataReader.UnconsumedBufferLength];

                        dataReader.ReadBytes(data);
                        ConnectionInformation connectionInformation = GetConnectionInformation(data);

                        if (connectionInformation != null)
                        {
                            // RemoteAddress comes from the datagram's source, not from the message
                            // contents.
                            connectionInformation.RemoteAddress = args.RemoteAddress.DisplayName;
                            Added?.Invoke(this, connectionInformation);
                        }
                        else
                        {
                            LogManager.Instance.Write("connectionInformation is null.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        /// <summary>
        /// Re-raised with a new empty object as argument and this watcher as sender, so subscribers
        /// see the watcher rather than the advertiser.
        /// </summary>
        private void _udpAdvertiser_EnumerationCompleted(object sender, EventArgs e)
        {
            EnumerationCompleted?.Invoke(this, new object());
        }
    }
}
