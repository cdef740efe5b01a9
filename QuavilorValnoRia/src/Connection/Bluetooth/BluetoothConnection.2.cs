/*
 * Manages one shared Bluetooth helper that publishes an RFCOMM service on an encrypted socket
 * listener, watches for one remote device by its numeric address, and converts between device id
 * strings, 64-bit addresses and short hashed device ids. StartAdvertisingAsync and StopAdvertising
 * share the provider and listener fields. StartSpecificDeviceWatcher stores the wanted address,
 * and the watcher callbacks compare every reported device against it before raising DeviceFound or
 * EnumerationCompleted. The static helpers log parse and hash errors rather than throwing them,
 * and return 0 or an empty string instead.
 */
using Quavilor.Devices.Bluetooth;
using Quavilor.Devices.Radios;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Connection.Bluetooth
{
    public class BluetoothConnection
    {
        #region Variables
        private static BluetoothConnection _instance;
        private RfcommServiceProvider _rfcommProvider;
        private StreamSocketListener _socketListener;
        /// <summary>
        /// Address being searched for; both watcher callbacks read it, so changing it redirects the
        /// matching done by a watcher that is already running.
        /// </summary>
        private ulong QueringBluetoothAddress;
        private IConnectionWatcher _bluetoothWatcher;
        #endregion

        #region Properties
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
        #endregion

        #region Events
        public event EventHandler<ConnectionInformation> DeviceFound;
        public event EventHandler<ConnectionInformation> EnumerationCompleted;
        #endregion

        /// <summary>
        /// Creates the provider, binds a new listener to the provider's service name, and only then
        /// starts advertising on it. Failures are logged, not thrown, so the result may be null or
        /// a listener whose setup did not finish.
        /// </summary>
        public async Task<StreamSocketListener> StartAdvertisingAsync(Guid rfcommServiceId)
        {
            try
            {
                LogManager.Instance.Write("rfcommServiceId : " + rfcommServiceId.ToString());

                RfcommServiceId serviceId = RfcommServiceId.FromUuid(rfcommServiceId);

                _rfcommProvider = await RfcommServiceProvider.CreateAsync(serviceId);

                _socketListener = new StreamSocketListener();

                await _socketListener.BindServiceNameAsync(_rfcommProvider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

                _rfcommProvider.StartAdvertising(_socketListener);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return _socketListener;
        }

        /// <summary>
        /// Each field is cleared after release, so a second call does nothing and a later
        /// StartAdvertisingAsync builds fresh objects.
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

        public void StartSpecificDeviceWatcher(ulong bluetoothAddress)
        {
            LogManager.Instance.Write("bluetoothAddress : " + bluetoothAddress.ToString());

            try
            {
                // Stored before the null check, so when a watcher already exists only the target
                // changes and no second watcher is created.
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
        /// Handlers are detached before stopping so no late event reaches this object; the stored
        /// address is kept.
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
        /// Returns 0 for a null or empty id or when parsing fails, so 0 also means not found.
        /// </summary>
        public static ulong ExtractBluetoothAddressFromId(string id)
        {
            ulong bluetoothAddress = 0;

            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    // For ids containing BTHENUM, the last 12 characters of the second
                    // underscore-separated part are read as hex; a part ending in 00000000001A
                    // gives 26.
                    if (id.Contains("BTHENUM"))
                    {
                        string[] idTemp = id.Split('_');
                        bluetoothAddress = Convert.ToUInt64(idTemp[1].Substring(idTemp[1].Length - 12), 16);
                    }
                    else
                    {
                        // Only the lengths of these literals are used: the address is the 17
                        // characters after the first 37, colons removed before hex parsing, so an
                        // id shorter than 54 characters ends in the catch and yields 0.
                        string extractingAddressAheadString = "Bluetooth#Bluetooth00:11:22:33:44:55-";
                        string extractingAddressBehindString = "66:77:88:99:aa:bb";
                        bluetoothAddress = Convert.ToUInt64(id.Substring(extractingAddressAheadString.Length, extractingAddressBehindString.Length).Replace(":", ""), 16);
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
        /// Cuts the address text at the same 37/17 offsets, keeping the colons, and hashes its
        /// uppercase form; a null or too-short id gives an empty string.
        /// </summary>
        public static string GetDeviceIdFromBluetoothId(string id)
        {
            string deviceId = string.Empty;

            try
            {
                string extractingAddressAheadString = "Bluetooth#Bluetooth00:11:22:33:44:55-";
                string extractingAddressBehindString = "66:77:88:99:aa:bb";
                deviceId = GetDeviceIdFromMac(id.Substring(extractingAddressAheadString.Length, extractingAddressBehindString.Length).ToUpper());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return deviceId;
        }

        public static string GetDeviceIdFromBluetoothAddress(ulong bluetoothAddress)
        {
            string deviceId = string.Empty;

            try
            {
                string mac = BluetoothInformation.ConvertPhysicalAddress(bluetoothAddress);
                deviceId = GetDeviceIdFromMac(mac);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return deviceId;
        }

        /// <summary>
        /// Hashes the uppercase UTF-8 bytes with SHA-256 and keeps the first 4 bytes as 8 uppercase
        /// hex digits, e.g. bytes 0A 1B 2C 3D give 0A1B2C3D; letter case in mac does not change the
        /// result.
        /// </summary>
        public static string GetDeviceIdFromMac(string mac)
        {
            string deviceId = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(mac))
                {
                    byte[] macBytes = Encoding.UTF8.GetBytes(mac.ToUpper());
                    IBuffer hashedBuffer = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(macBytes.AsBuffer());
                    byte[] deviceIdBytes = new byte[4];
                    hashedBuffer.CopyTo(0, deviceIdBytes, 0, deviceIdBytes.Length);
                    deviceId = BitConverter.ToString(deviceIdBytes).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return deviceId;
        }

        /// <summary>
        /// Returns the first device from the Bluetooth selector whose id parses to the given
        /// address, or null. Unparsable ids count as 0, so asking for address 0 can match them.
        /// Enumeration exceptions are not caught here.
        /// </summary>
        public static async Task<DeviceInformation> GetBluetoothDeviceInformation(ulong bluetoothAddress)
        {
            DeviceInformation foundDeviceInfo = null;

            DeviceInformationCollection deviceInfomationCollection = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
            foreach (DeviceInformation deviceInformation in deviceInfomationCollection)
            {
                ulong connectedBluetoothAddress = ExtractBluetoothAddressFromId(deviceInformation.Id);
                if (connectedBluetoothAddress == bluetoothAddress)
                {
                    foundDeviceInfo = deviceInformation;
                    break;
                }
            }

            return foundDeviceInfo;
        }

        /// <summary>
        /// True when the radio is already on, or when it was off, radio access is allowed and it is
        /// switched on; no radio, denied access or any exception gives false.
        /// </summary>
        public async Task<bool> EnsureBluetoothAvailable()
        {
            bool isBluetoothAvailable = false;

            try
            {
                if (await RadioController.IsBluetoothAvailable())
                {
                    if (await RadioController.IsBluetoothOn())
                        isBluetoothAvailable = true;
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

        private void _bluetoothWatcher_Added(object sender, ConnectionInformation e)
        {
            LogManager.Instance.Write();

            // ToString("X") gives uppercase hex without leading zeros, e.g. 0x00A1B2 becomes A1B2,
            // and RemoteAddress must equal it exactly.
            if (e != null && QueringBluetoothAddress.ToString("X") == e.RemoteAddress)
            {
                DeviceFound?.Invoke(this, e);
            }
        }

        private void _bluetoothWatcher_EnumerationCompleted(object sender, object e)
        {
            LogManager.Instance.Write();

            // Carries only the searched address in the same hex form with zero ports, so listeners
            // learn which search ended even when nothing matched.
            EnumerationCompleted?.Invoke(this, new ConnectionInformation(string.Empty, string.Empty, QueringBluetoothAddress.ToString("X"), ConnectionDeviceType.Phone, ConnectionKind.Bluetooth, 0, 0, null));
        }
    }
}
