/*
 * Discovers devices over UDP by listening on a bound DatagramSocket and by starting a
 * UdpAdvertiser whose replies arrive through the same handler. Each received datagram is read in
 * full, parsed into a UdpAdvertisingMessage and turned into ConnectionInformation carrying the
 * sender's address, which is raised as Added. When the advertiser reports that enumeration is
 * complete, the watcher stops itself and then raises EnumerationCompleted. StartWatcher and
 * StopWatcher attach and detach the same handlers, so they are meant to be called as a pair.
 * Instances are created only through CreateWatcher.
 */
using System;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Udp
{
    public partial class UdpWatcher : IConnectionWatcher
    {
        /// <summary>
        /// Used by CreateWatcher when the caller leaves out the interval and the count.
        /// </summary>
        private const int DefaultAdvertisingIntervalSeconds = 2;
        private const int DefaultAdvertisingMaxCount = 15;

        /// <summary>
        /// Null until StartWatcher binds it, and null again after StopWatcher. The null check in
        /// StartWatcher keeps a second start from binding a second socket.
        /// </summary>
        private DatagramSocket _datagramSocket;

        public int AdvertisingPortNumber { get; private set; }
        public int ReceivingPortNumber { get; private set; }

        public UdpAdvertiser UdpAdvertiser { get; private set; }

        public event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        public event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        public event TypedEventHandler<IConnectionWatcher, object> Stopped;
        public event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;

        #region Constructor
        private UdpWatcher(int receivingPortNumber, int advertisingPortNumber, string targetIp,
            string remoteDeviceId, int advertisingIntervalSeconds, int advertisingMaxCount)
        {
            ReceivingPortNumber = receivingPortNumber;
            AdvertisingPortNumber = advertisingPortNumber;
            // The advertiser is built once here and reused across start and stop cycles.
            UdpAdvertiser = UdpAdvertiser.CreateAdvertiser(advertisingPortNumber, targetIp, remoteDeviceId, advertisingIntervalSeconds, advertisingMaxCount);
        }
        #endregion

        #region Public Static Method
        public static IConnectionWatcher CreateWatcher(int receivingPortNumber, int advertisingPortNumber,
            string targetIp, string remoteDeviceId = "", int advertisingIntervalSeconds = DefaultAdvertisingIntervalSeconds,
            int advertisingMaxCount = DefaultAdvertisingMaxCount)
        {
            return new UdpWatcher(receivingPortNumber, advertisingPortNumber, targetIp, remoteDeviceId, advertisingIntervalSeconds, advertisingMaxCount);
        }
        #endregion

        /// <summary>
        /// Because this is async void, the caller cannot await the bind. Any exception from binding
        /// or starting is caught and logged below rather than returned.
        /// </summary>
        public async void StartWatcher()
        {
            LogManager.Instance.Write("(+)");
            try
            {
                // A receiving port of 0 skips the socket, which leaves the advertiser's replies as
                // the only source of messages.
                if (_datagramSocket == null && ReceivingPortNumber != 0)
                {
                    LogManager.Instance.Write("Create DatagramSocket");
                    _datagramSocket = new DatagramSocket();
                    _datagramSocket.MessageReceived += _datagramSocket_MessageReceived;
                    await _datagramSocket.BindServiceNameAsync(ReceivingPortNumber.ToString());
                }

                if (UdpAdvertiser != null)
                {
                    LogManager.Instance.Write("Start UdpAdvertiser");
                    // Advertiser replies go to the same parser as socket datagrams, so both paths
                    // raise Added in the same way.
                    UdpAdvertiser.MessageReceived += _datagramSocket_MessageReceived;
                    UdpAdvertiser.EnumerationCompleted += _udpAdvertiser_EnumerationCompleted;
                    UdpAdvertiser.StartAdvertising();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        /// <summary>
        /// Stops the advertiser and closes the receiving socket; StartWatcher opens them again.
        /// </summary>
        public void StopWatcher()
        {
            LogManager.Instance.Write("(+)");
            try
            {
                if (UdpAdvertiser != null)
                {
                    UdpAdvertiser.MessageReceived -= _datagramSocket_MessageReceived;
                    UdpAdvertiser.EnumerationCompleted -= _udpAdvertiser_EnumerationCompleted;
                    UdpAdvertiser.StopAdvertising();
                }

                if (_datagramSocket != null)
                {
                    _datagramSocket.MessageReceived -= _datagramSocket_MessageReceived;
                    // Disposing the socket releases the bound port so that a later StartWatcher
                    // can bind it again.
                    _datagramSocket.Dispose();
                    _datagramSocket = null;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
            // Raised outside the try, so subscribers learn of the stop even if teardown threw.
            Stopped?.Invoke(this, null);
        }

        #region Public Method
        /// <summary>
        /// Returns null for null data, for a message that Create rejects, or when an exception
        /// occurs, and never throws. RemoteAddress is left unset here and is filled in by the
        /// receive handler.
        /// </summary>
        public ConnectionInformation GetConnectionInformation(byte[] data)
        {
            LogManager.Instance.Write("");
            ConnectionInformation connectionInformation = null;
            try
            {
                if (data != null)
                {
                    UdpAdvertisingMessage msg = UdpAdvertisingMessage.Create(data);
                    if (msg != null)
                    {
                        connectionInformation = new ConnectionInformation(msg.DeviceId, msg.DeviceName, msg.DeviceIp, ConnectionKind.Udp, msg.PortNumber, msg.NotificationPortNumber, null);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
            return connectionInformation;
        }
        #endregion

        #region Private Method
        private void _datagramSocket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            LogManager.Instance.Write("(+)");
            try
            {
                if (args != null)
                {
                    using (DataReader dataReader = args.GetDataReader())
                    {
                        // Sized to the unconsumed length so that the whole datagram is read in one
                        // call.
                        byte[] data = new byte[dataReader.UnconsumedBufferLength];
                        dataReader.ReadBytes(data);
                        ConnectionInformation connectionInformation = GetConnectionInformation(data);
                        if (connectionInformation != null)
                        {
                            // Records the address the datagram actually came from, next to the
                            // DeviceIp that the message itself reports.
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
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
        }

        private void _udpAdvertiser_EnumerationCompleted(object sender, EventArgs e)
        {
            LogManager.Instance.Write("(+)");
            // Stops before notifying, so once EnumerationCompleted is raised, no more Added events
            // come from this watcher's socket or advertiser.
            StopWatcher();
            // A new object is passed as the argument. It carries no data.
            EnumerationCompleted?.Invoke(this, new object());
        }
        #endregion
    }
}
