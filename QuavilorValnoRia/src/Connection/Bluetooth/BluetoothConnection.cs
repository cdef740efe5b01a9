/*
 * Manages Bluetooth through one shared instance. It advertises an RFCOMM service over a socket
 * listener and watches for one target device by address. Static helpers parse addresses out of
 * Windows device IDs and hash MACs into short device IDs. StartSpecificDeviceWatcher stores the
 * target address and starts a BluetoothWatcher; that watcher's Added events are filtered against
 * the address and raised again as DeviceFound, and the end of its enumeration is raised again as
 * EnumerationCompleted. BluetoothWatcher fills ConnectionInformation with these same helpers, so
 * both sides share one hex address format.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Security.Cryptography.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography;
using System.Text;
using Quavilor.Devices.Radios;
using Windows.Devices.Bluetooth;
using Quavilor.Devices.Bluetooth;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Connection.Bluetooth
{
    public class BluetoothConnection
    {
        #region Members

        private RfcommServiceProvider _rfcommProvider;
        private StreamSocketListener _socketListener;
        /// <summary>
        /// Target address for the device watcher. StartSpecificDeviceWatcher sets it and both
        /// watcher handlers read it, so changing it while the watcher runs changes the filter
        /// without a restart.
        /// </summary>
        private ulong QueringBluetoothAddress;

        #endregion

        #region Events

        public event EventHandler<ConnectionInformation> DeviceFound;
        public event EventHandler<ConnectionInformation> EnumerationCompleted;
        #endregion

        #region Methods

        static BluetoothConnection _instance;
        public static BluetoothConnection Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BluetoothConnection();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Creates the RFCOMM provider from the UUID, binds a new listener to the provider's
        /// service name, and only then starts advertising on that listener. Failures are logged,
        /// not thrown. The method then returns whatever _socketListener holds at that point, which
        /// is null if a first call fails before the listener is made.
        /// </summary>
        public async Task<StreamSocketListener> StartAdvertisingAsync(Guid rfcommServiceId)
        {
            try
            {
                LogManager.Instance.Write("rfcommServiceId : " + rfcommServiceId.ToString());
                _rfcommProvider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(rfcommServiceId));
                _socketListener = new StreamSocketListener();
                await _socketListener.BindServiceNameAsync(_rfcommProvider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
                _rfcommProvider.StartAdvertising(_socketListener);
            }
            catch(Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return _socketListener;
        }

        /// <summary>
        /// Each part is released only if it is set, and its field is then nulled, so repeated calls
        /// do nothing more.
        /// </summary>
        public void StopAdvertising()
        {
            if (_rfcommProvider != null)
            {
                _rfcommProvider.StopAdvertising();
                _rfcommProvider = null;
            }
            if (_socketListener != null)
            {
                _socketListener.Dispose();
                _socketListener = null;
            }
        }

        private IConnectionWatcher _bluetoothWatcher;
        /// <summary>
        /// Every call updates the target address, but the watcher is created and started only when
        /// none exists; later calls retarget the running watcher.
        /// </summary>
        public void StartSpecificDeviceWatcher(ulong bluetoothAddress)
        {
            LogManager.Instance.Write("bluetoothAddress : " + bluetoothAddress.ToString());
            try
            {
                QueringBluetoothAddress = bluetoothAddress;
                if (_bluetoothWatcher == null)
                {
                    _bluetoothWatcher = BluetoothWatcher.CreateWatcher();
                    _bluetoothWatcher.Added += _bluetoothWatcher_Added;
                    _bluetoothWatcher.EnumerationCompleted += _bluetoothWatcher_EnumerationCompleted;
                    _bluetoothWatcher.StartWatcher();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

        }

        /// <summary>
        /// Unsubscribes before stopping so no more events reach this instance, then drops the
        /// watcher so the next start builds a new one.
        /// </summary>
        public void StopSpecificDeviceWatcher()
        {
            LogManager.Instance.Write("In");
            if (_bluetoothWatcher != null)
            {
                _bluetoothWatcher.Added -= _bluetoothWatcher_Added;
                _bluetoothWatcher.EnumerationCompleted -= _bluetoothWatcher_EnumerationCompleted;
                _bluetoothWatcher.StopWatcher();
                _bluetoothWatcher = null;
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty id or any parse failure, because exceptions are logged and
        /// swallowed. BTHENUM ids take the last 12 hex digits of the second '_' segment, so a
        /// segment ending in 001122AABBCC gives 0x1122AABBCC. Other ids use the colon MAC slice
        /// with its colons removed.
        /// </summary>
        public static ulong ExtractBluetoothAddressFromId(string id)
        {
            ulong bluetoothAddress = 0;
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    if (id.Contains("BTHENUM"))
                    {
                        string[] substrs = id.Split(new char[] { '_' });
                        bluetoothAddress = Convert.ToUInt64(substrs[1].Substring(substrs[1].Length - 12), 16);
                    }
                    else
                    {
                        bluetoothAddress = Convert.ToUInt64(GetBluetoothAddressWithColonFromId(id).Replace(":", ""), 16);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return bluetoothAddress;
        }

        /// <summary>
        /// Assumes the MAC starts after a 37-character prefix shaped like HeaderStr, so this is
        /// Substring(37, 17). A shorter id throws ArgumentOutOfRangeException, which is not caught
        /// here.
        /// </summary>
        public static string GetBluetoothAddressWithColonFromId(string id)
        {
            string HeaderStr = "Bluetooth#Bluetooth00:11:22:33:44:55-";
            string MacStr = "66:77:88:99:aa:bb";                        //  17 characters
            return id.Substring(HeaderStr.Length, MacStr.Length);
        }

        /// <summary>
        /// Takes the same 37/17 slice, uppercases it and hashes it, returning an empty string if
        /// either step fails.
        /// </summary>
        public static string GetDeviceIdFromBluetoothId(string id)
        {
            string DeviceId = string.Empty;

            try
            {
                string HeaderStr = "Bluetooth#Bluetooth00:11:22:33:44:55-";
                string MacStr = "66:77:88:99:aa:bb";                        //  17 characters
                DeviceId = GetDeviceIdFromMac(id.Substring(HeaderStr.Length, MacStr.Length).ToUpper());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return DeviceId;
        }

        /// <summary>
        /// Matches GetDeviceIdFromBluetoothId only when ConvertPhysicalAddress yields the same text
        /// as the colon slice, ignoring letter case.
        /// </summary>
        public static string GetDeviceIdFromBluetoothAddress(ulong bluetoothAddress)
        {
            string DeviceId = string.Empty;
            try
            {
                DeviceId = GetDeviceIdFromMac(BluetoothInformation.ConvertPhysicalAddress(bluetoothAddress));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return DeviceId;
        }

        /// <summary>
        /// Uppercasing first makes the result independent of letter case. Null or empty input, or
        /// any failure, gives an empty string.
        /// </summary>
        public static string GetDeviceIdFromMac(string mac)
        {
            string DeviceId = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(mac))
                {
                    byte[] normalizedAddressString = Encoding.UTF8.GetBytes(mac.ToUpper());

                    // SHA-256 of the UTF-8 bytes. Only the first 4 of its 32 bytes are kept,
                    // written as 8 uppercase hex digits with BitConverter's dashes removed, so
                    // bytes 0A 1B 2C 3D become 0A1B2C3D.
                    IBuffer addressDigest = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(normalizedAddressString.AsBuffer());

                    // Only 32-bits are used for the deviceId
                    byte[] deviceIdBytes = new byte[4];

                    // First 32-bits from the address digest are used for the deviceId
                    addressDigest.CopyTo(0, deviceIdBytes, 0, deviceIdBytes.Length);

                    // Covert bytes to string
                    DeviceId = BitConverter.ToString(deviceIdBytes).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return DeviceId;
        }

        /// <summary>
        /// Returns the first device from the Bluetooth selector whose parsed id equals the address,
        /// or null if none does. Unparsable ids parse to 0, so a query for 0 matches the first of
        /// them. Enumeration exceptions are not caught.
        /// </summary>
        public static async Task<DeviceInformation> GetBluetoothDeviceInformation(ulong bluetoothAddress)
        {
            DeviceInformation deviceInformation = null;

            var enumerable = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());

            foreach (var deviceInfo in enumerable)
            {
                if(ExtractBluetoothAddressFromId(deviceInfo.Id) == bluetoothAddress)
                {
                    deviceInformation = deviceInfo;
                    break;
                }
            }
            return deviceInformation;
        }


        /// <summary>
        /// True when the radio exists and is on, or when it is off but access is allowed and it is
        /// turned on; that call's outcome is not rechecked. False otherwise or on any exception.
        /// </summary>
        public async Task<bool> EnsureBluetoothAvailable()
        {
            bool isBluetoothAvailable = false;
            try
            {
                if (await RadioController.IsBluetoothAvailable())
                {
                    if (await RadioController.IsBluetoothOn())
                    {
                        isBluetoothAvailable = true;
                    }
                    else if (await RadioController.IsRadioAccessAllowed())
                    {
                        await RadioController.TurnOnBluetooth();
                        isBluetoothAvailable = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return isBluetoothAvailable;
        }

        /// <summary>
        /// Unpairs only the first paired Bluetooth LE endpoint whose id contains the MAC slice,
        /// using a case-sensitive substring test. Nothing is caught, so a short id or failed
        /// enumeration throws to the caller.
        /// </summary>
        public static async Task UnpairBleDeviceAsync(string bluetoothDeviceId)
        {
            LogManager.Instance.Write("(+)");
            var devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), null, DeviceInformationKind.AssociationEndpoint);

            var bluetoothAddress = GetBluetoothAddressWithColonFromId(bluetoothDeviceId);

            LogManager.Instance.Write("bluetoothAddress = " + bluetoothAddress);
            foreach (var device in devices)
            {
                if (device.Id.Contains(bluetoothAddress))
                {
                    var status = await device.Pairing.UnpairAsync();
                    LogManager.Instance.Write("status = " + status.Status.ToString());
                    break;
                }
            }
        }

        #endregion

        #region Event handlers

        private void _bluetoothWatcher_Added(Object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write("");
            // Both sides use ToString("X"), which is uppercase with no leading zeros, so
            // 0x001122AABBCC compares as 1122AABBCC.
            if (e != null && (QueringBluetoothAddress.ToString("X") == e.RemoteAddress))
            {
                DeviceFound?.Invoke(this, e);
            }
        }

        private void _bluetoothWatcher_EnumerationCompleted(Object sender, Object e)
        {
            LogManager.Instance.Write("");
            // Raised whether or not the target was found; the payload carries only the queried
            // address, with an empty id and name.
            EnumerationCompleted?.Invoke(this, new ConnectionInformation(string.Empty, string.Empty, QueringBluetoothAddress.ToString("X"), ConnectionKind.Bluetooth));

        }

        #endregion
    }
}
