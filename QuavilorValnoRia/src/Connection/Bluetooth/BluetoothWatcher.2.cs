/*
 * Watches for Bluetooth association endpoints through a DeviceWatcher that the base class creates
 * from a query string. The query keeps only endpoints of the Bluetooth protocol with the phone
 * major class. An added device becomes a ConnectionInformation carrying a device type derived from
 * its class of device, and is raised through OnAdded. Updates and removals are raised as
 * ConnectionInformationUpdate through OnUpdated and OnRemoved. Instances are created only through
 * CreateWatcher, because the constructor is private.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Bluetooth {
  public class BluetoothWatcher : DeviceWatcherBase {
    #region Private Field

    private const string ProtocolGuid = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
    private const string ClassOfDeviceProperty = "System.Devices.Aep.Bluetooth.Cod.Major";

    /// <summary>
    /// Filters on protocol id and major class. The major class value is the numeric form of
    /// BluetoothMajorClass.Phone.
    /// </summary>
    private static readonly string BluetoothDeviceQueryString =
      $"System.Devices.Aep.ProtocolId:=\"{ProtocolGuid}\" AND " +                                  // Bluetooth
      $"System.Devices.Aep.Bluetooth.Cod.Major:={((ushort)BluetoothMajorClass.Phone).ToString()}"; // Phone

    /// <summary>
    /// Asks for the major-class property so that it appears in DeviceInformation.Properties for
    /// GetConnectionInformation.
    /// </summary>
    private static string[] _propertyKeys = new string[] {
      ClassOfDeviceProperty
    };

    #endregion

    #region Constructor

    private BluetoothWatcher() :
      base(BluetoothDeviceQueryString, _propertyKeys, DeviceInformationKind.AssociationEndpoint) {
      // Handlers are attached only when the base class produced a watcher. Otherwise this instance
      // never raises any events.
      if (DeviceWatcher != null) {
        DeviceWatcher.Added += DeviceWatcher_Added;
        DeviceWatcher.Updated += DeviceWatcher_Updated;
        DeviceWatcher.Removed += DeviceWatcher_Removed;
      }
    }

    #endregion

    #region Public Method

    public static IConnectionWatcher CreateWatcher() {
      return new BluetoothWatcher();
    }

    public ConnectionInformation GetConnectionInformation(DeviceInformation deviceInformation) {
      ConnectionInformation connectionInformation = null;
      try {
        // The endpoint id is turned into a device id and a hex address string.
        string id = BluetoothConnection.GetDeviceIdFromBluetoothId(deviceInformation.Id);
        string name = deviceInformation.Name;
        string address = BluetoothConnection.ExtractBluetoothAddressFromId(deviceInformation.Id).ToString("X");
        ConnectionDeviceType type = ConnectionDeviceType.Phone;

        object cod = null;
        // With the property missing, the type stays Phone.
        if (deviceInformation.Properties != null && deviceInformation.Properties.TryGetValue(ClassOfDeviceProperty, out cod)) {
          try {
            BluetoothMajorClass major = BluetoothMajorClass.Phone;
            // The boxed value must be a ushort, or the unboxing throws and is logged below,
            // leaving Phone. Enum.TryParse accepts any numeric string, even one not defined in the
            // enum, and such values map to Tablet.
            if (Enum.TryParse(((ushort)cod).ToString(), out major)) {
              type = GetConnectionDeviceTypeFromMajorClass(major);
            }
          }
          catch (Exception ex) {
            LogManager.Instance.Write("Major Class Exception : " + ex.ToString(), "GetConnectionInformation");
          }
        }

        connectionInformation = new ConnectionInformation(
          id, name, address, type, ConnectionKind.Bluetooth, 0, 0, deviceInformation);

      }
      catch (Exception ex) {
        // Any failure returns null, and DeviceWatcher_Added then raises nothing for that device.
        LogManager.Instance.WriteException(ex, "GetConnectionInformation");
      }

      return connectionInformation;
    }

    #endregion

    #region Private Method

    /// <summary>
    /// Phone maps to Phone and Wearable to Watch. Every other major class, including undefined
    /// numeric values, maps to Tablet.
    /// </summary>
    private ConnectionDeviceType GetConnectionDeviceTypeFromMajorClass(BluetoothMajorClass majorClass) {
      ConnectionDeviceType type = ConnectionDeviceType.Phone;

      switch (majorClass) {
        case BluetoothMajorClass.Phone:
          type = ConnectionDeviceType.Phone;
          break;

        case BluetoothMajorClass.Wearable:
          type = ConnectionDeviceType.Watch;
          break;

        default:
          type = ConnectionDeviceType.Tablet;
          break;
      }

      return type;
    }

    private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args) {
      LogManager.Instance.Write("ID : " + args.Id, "DeviceWatcher_Added");

      ConnectionInformation connectionInformation = GetConnectionInformation(args);
      // A device whose information could not be built is dropped without an Added event.
      if (connectionInformation != null) {
        OnAdded(this, connectionInformation);
      }
    }

    private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args) {
      LogManager.Instance.Write("ID : " + args.Id, "DeviceWatcher_Updated");

      // Updates are forwarded without building a ConnectionInformation, and only the id and raw
      // update are passed on.
      OnUpdated(
        this,
        new ConnectionInformationUpdate(args.Id, ConnectionKind.Bluetooth, args)
        );
    }

    /// <summary>
    /// Removal is reported through OnRemoved, so subscribers can tell a removal from an update.
    /// </summary>
    private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args) {
      LogManager.Instance.Write("ID : " + args.Id, "DeviceWatcher_Removed");

      OnRemoved(
        this, 
        new ConnectionInformationUpdate(args.Id, ConnectionKind.Bluetooth, args)
        );
    }

    #endregion
  }
}
