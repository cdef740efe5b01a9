/*
 * Watches Bluetooth association endpoints that match a fixed protocol and major device class
 * query, and turns each Windows device event into the connection types used by
 * BluetoothConnection. An added device becomes ConnectionInformation through BluetoothConnection's
 * id and address helpers before it goes to OnAdded. Updates and removals are wrapped with their
 * raw id and passed on.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Devices.Enumeration;

namespace Quavilor.ValnoRia.Connection.Bluetooth
{
    public class BluetoothWatcher : DeviceWatcherBase
    {
        private const String ProtocolGuid = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
        private const String ClassOfDeviceProperty = "System.Devices.Aep.Bluetooth.Cod.Major";
        /// <summary>
        /// Handlers are attached only when the base class has created a DeviceWatcher. The static
        /// query and keys declared at the end are already set here, because static initializers run
        /// before the first instance is built.
        /// </summary>
        private BluetoothWatcher()
            : base(BluetoothDeviceQueryString, _propertyKeys, DeviceInformationKind.AssociationEndpoint)
        {
            if (DeviceWatcher != null)
            {
                DeviceWatcher.Added += DeviceWatcher_Added;
                DeviceWatcher.Updated += DeviceWatcher_Updated;
                DeviceWatcher.Removed += DeviceWatcher_Removed;
            }
        }

        public static IConnectionWatcher CreateWatcher()
        {
            return new BluetoothWatcher();
        }

        /// <summary>
        /// Returns null when the id cannot be parsed, since the exception is logged and swallowed.
        /// RemoteAddress uses ToString("X"), the format BluetoothConnection compares against.
        /// </summary>
        public ConnectionInformation GetConnectionInformation(DeviceInformation deviceInformation)
        {
            ConnectionInformation bluetoothInformation = null;
            try
            {
                string DeviceId = BluetoothConnection.GetDeviceIdFromBluetoothId(deviceInformation.Id);
                string DeviceName = deviceInformation.Name;
                string RemoteAddress = BluetoothConnection.ExtractBluetoothAddressFromId(deviceInformation.Id).ToString("X");
                bluetoothInformation = new ConnectionInformation(DeviceId, DeviceName, RemoteAddress, ConnectionKind.Bluetooth, 0, 0, deviceInformation);
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
            return bluetoothInformation;
        }

        #region Event handlers

        /// <summary>
        /// Devices whose information could not be built are dropped, not reported.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            LogManager.Instance.Write("ID : " + args.Id);
            ConnectionInformation bluetoothInformation = GetConnectionInformation(args);
            if (bluetoothInformation != null)
            {
                OnAdded(this, bluetoothInformation);
            }
        }

        /// <summary>
        /// Updates are not parsed, so ids of any length pass through.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            LogManager.Instance.Write("ID : " + args.Id);
            OnUpdated(this, new ConnectionInformationUpdate(args.Id, ConnectionKind.Bluetooth, args));
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            LogManager.Instance.Write("ID : " + args.Id);
            OnRemoved(this, new ConnectionInformationUpdate(args.Id, ConnectionKind.Bluetooth, args));
        }

        #endregion
        /// <summary>
        /// String.Format turns this into a Cod.Major:=2 condition, joined with AND to the protocol
        /// id match.
        /// </summary>
        private static readonly String BluetoothDeviceQueryString = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" AND " + String.Format("System.Devices.Aep.Bluetooth.Cod.Major:={0}", 2);
        private static string[] _propertyKeys = { BluetoothWatcher.ClassOfDeviceProperty };
    }
}
