// Stand-in for the Windows Runtime namespace Windows.Devices.Bluetooth.Rfcomm (RFCOMM service ids and providers over the loopback stand-in).
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Sockets;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid)
        {
            Uuid = uuid;
        }

        private Guid Uuid { get; }

        public static RfcommServiceId FromUuid(Guid uuid) => new RfcommServiceId(uuid);

        /// <summary>The service id as the service name of a socket: the UUID in braces.</summary>
        public string AsString() => Uuid.ToString("B");
    }

    /// <summary>Advertises an RFCOMM service; the listener given to it is reached on the loopback RFCOMM port.</summary>
    public sealed class RfcommServiceProvider
    {
        private RfcommServiceProvider(RfcommServiceId serviceId)
        {
            ServiceId = serviceId;
        }

        public RfcommServiceId ServiceId { get; }

        public static IAsyncOperation<RfcommServiceProvider> CreateAsync(RfcommServiceId serviceId)
        {
            if (serviceId == null) throw new ArgumentNullException(nameof(serviceId));
            return AsyncInfo.FromResult(new RfcommServiceProvider(serviceId));
        }

        public void StartAdvertising(StreamSocketListener listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
        }

        public void StopAdvertising()
        {
        }
    }
}
