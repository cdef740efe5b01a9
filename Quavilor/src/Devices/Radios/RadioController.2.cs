/*
 * Static helpers that report and change the state of the machine's radios and network adapters,
 * using three sources: the WinRT Radio API for Bluetooth and Wi-Fi radios, a WlanClient wrapper
 * for Wi-Fi interfaces, and WMI's Win32_NetworkAdapter class for adapters looked up by name. The
 * class keeps no state, so each call queries the system again. Every method except
 * IsRadioAccessAllowed and IsWiFiDirectAvailable catches any exception, logs it, and returns its
 * default: false, or DeviceManagerErrorCode.None.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Quavilor.Devices.Enums;
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Radios;
using Windows.Networking.Proximity;

namespace Quavilor.Devices.Radios
{
    /// <summary>
    /// Holds only static methods, so it never needs an instance.
    /// </summary>
    public sealed class RadioController
    {
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.devices.radios.radio
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsRadioAccessAllowed()
        {
            LogManager.Instance.Write("");

            // Starts false so that every access status other than Allowed gives a false result.
            bool isSuccess = false;

            // This method has no try/catch, so an exception from RequestAccessAsync reaches the
            // caller instead of being turned into false.
            var access = await Radio.RequestAccessAsync();
            if (access == RadioAccessStatus.Allowed)
            {
                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.devices.radios.radio
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsWiFiAvailable()
        {
            try
            {
                // The using block disposes the client on every path, including the early return
                // from inside the loop.
                using (WiFi.WlanClient client = new WiFi.WlanClient())
                {
                    foreach (WiFi.WlanClient.WlanInterface wifi in client.Interfaces)
                    {
                        // An interface counts as present when it is Connected or Disconnected. Any
                        // other state is skipped, so a machine whose only interface is in another
                        // state reports false.
                        if (wifi.InterfaceState == WiFi.Wlan.WlanInterfaceState.Connected || wifi.InterfaceState == WiFi.Wlan.WlanInterfaceState.Disconnected)
                        {
                            LogManager.Instance.Write("WiFi Available");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this logs the whole exception, not just its message,
                // and then falls through to the "Unavailable" result.
                LogManager.Instance.Write("Exception : " + ex);
            }

            LogManager.Instance.Write("WiFi Unavailable");
            return false;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.devices.radios.radio
        /// 插入蓝牙设备时有效
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsBluetoothAvailable()
        {
            try
            {
                var output = await Radio.GetRadiosAsync();
                // Only the first radio of kind Bluetooth is checked. Any further Bluetooth radios
                // are ignored.
                var bluetooth = output.FirstOrDefault(c => c.Kind == RadioKind.Bluetooth);
                if (bluetooth != null)
                {
                    // On and Off both mean the radio is present and usable. Disabled or Unknown
                    // gives false, as does having no Bluetooth radio.
                    if (bluetooth.State == RadioState.Off || bluetooth.State == RadioState.On)
                    {
                        LogManager.Instance.Write("Bluetooth Available");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
            }

            LogManager.Instance.Write("Bluetooth Unavailable");
            return false;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.devices.radios.radio
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsBluetoothOn()
        {
            // Stays false when there is no Bluetooth radio, when the radio is in any state but On,
            // or when the query throws.
            bool isOn = false;

            try
            {
                var output = await Radio.GetRadiosAsync();
                var bluetooth = output.FirstOrDefault(x => x.Kind == RadioKind.Bluetooth);
                if (bluetooth != null)
                {
                    // Unlike IsBluetoothAvailable, an Off radio gives false here.
                    if (bluetooth.State == RadioState.On)
                    {
                        isOn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            LogManager.Instance.Write("= " + isOn);
            return isOn;
        }

        public static async Task<bool> TurnOnBluetooth()
        {
            // Stays false unless SetStateAsync reports Allowed. A missing radio or an exception
            // leaves it false.
            bool isSuccess = false;
            try
            {
                // Access is requested before the radios are listed. The stored status is not
                // checked, so success depends only on the status that SetStateAsync returns.
                var access = await Radio.RequestAccessAsync();
                var output = await Radio.GetRadiosAsync();
                var bluetooth = output.FirstOrDefault(x => x.Kind == RadioKind.Bluetooth);
                if (bluetooth != null)
                {
                    // If the radio is already On, the call still runs, and its returned status
                    // alone decides the result.
                    var result = await bluetooth.SetStateAsync(RadioState.On);
                    // SetStateAsync reports a RadioAccessStatus, not the new radio state, so
                    // Allowed means the change was permitted. The radio's State is not read again
                    // afterwards.
                    if (result == RadioAccessStatus.Allowed)
                    {
                        isSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            LogManager.Instance.Write("Success : " + isSuccess);
            return isSuccess;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.devices.radios.radio
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> IsWiFiOn()
        {
            bool isOn = false;

            try
            {
                var output = await Radio.GetRadiosAsync();
                var wifi = output.FirstOrDefault(c => c.Kind == RadioKind.WiFi);
                // The null check comes first, so State is never read when no Wi-Fi radio exists.
                if (wifi != null && wifi.State == RadioState.On)
                {
                    isOn = true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            LogManager.Instance.Write($"isOn : {isOn}");
            return isOn;
        }

        public static async Task<bool> TurnOnWiFi()
        {
            bool isSuccess = false;

            try
            {
                // Same order as TurnOnBluetooth: request access, list the radios, then set the
                // state of the first Wi-Fi radio.
                var access = await Radio.RequestAccessAsync();
                var output = await Radio.GetRadiosAsync();
                var wifi = output.FirstOrDefault(c => c.Kind == RadioKind.WiFi);
                if (wifi != null)
                {
                    // Success means SetStateAsync returned Allowed. For example, a status of
                    // DeniedByUser leaves isSuccess false.
                    var result = await wifi.SetStateAsync(RadioState.On);
                    if (result == RadioAccessStatus.Allowed)
                    {
                        isSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            LogManager.Instance.Write($"isSuccess : {isSuccess}");
            return isSuccess;
        }

        public static async Task<bool> TurnOffWiFi()
        {
            bool isSuccess = false;

            try
            {
                // Mirrors TurnOnWiFi with RadioState.Off. The same rules decide success.
                var access = await Radio.RequestAccessAsync();
                var output = await Radio.GetRadiosAsync();
                var wifi = output.FirstOrDefault(c => c.Kind == RadioKind.WiFi);
                if (wifi != null)
                {
                    var result = await wifi.SetStateAsync(RadioState.Off);
                    if (result == RadioAccessStatus.Allowed)
                    {
                        isSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            LogManager.Instance.Write($"isSuccess : {isSuccess}");
            return isSuccess;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/apps/windows.networking.proximity.peerfinder
        /// 该函数可检测是否存在Wi-Fi Direct，无法区分插入蓝牙设备时有无Wi-Fi
        /// </summary>
        /// <returns></returns>
        public static bool IsWiFiDirectAvailable()
        {
            // This tests a bit flag. The Browse bit must be set in SupportedDiscoveryTypes. For
            // example, if only Triggered is supported, the AND gives None, which is not equal to
            // Browse, so the method returns false. Any exception from PeerFinder is not caught
            // here.
            if ((PeerFinder.SupportedDiscoveryTypes & PeerDiscoveryTypes.Browse) != PeerDiscoveryTypes.Browse)
            {
                LogManager.Instance.Write("Peer discovery using Wi-Fi Direct is not supported.");
                return false;
            }
            return true;
        }


        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterface.aspx
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsExistNetworkAdapter(string name)
        {
            // Stays false unless an adapter with exactly this name also reports a
            // ConfigManagerErrorCode.
            bool isExist = false;

            try
            {
                // Asks WMI only for adapters with a Name. The null check below repeats that filter
                // before the cast to string.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL"));
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The match is an exact, case-sensitive comparison with ==. Several adapters
                    // may share a name, and the loop keeps looking until one qualifies.
                    if (queryObj["Name"] != null && (string)queryObj["Name"] == name)
                    {
                        LogManager.Instance.Write("Name : " + name);

                        // A matching adapter without an error code does not count as existing, and
                        // the search goes on to later entries.
                        if (queryObj["ConfigManagerErrorCode"] != null)
                        {
                            // The cast to uint assumes WMI boxes this property as uint32. Any
                            // other boxed type would throw, and the catch would leave isExist
                            // false.
                            var errorCode = (uint)queryObj["ConfigManagerErrorCode"];
                            LogManager.Instance.Write("ConfigManagerErrorCode : " + errorCode);

                            isExist = true;
                            // The first matching adapter that has a code ends the search, whatever
                            // the value of its code.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return isExist;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterface.aspx
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa394216.aspx
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa814067.aspx
        /// </summary>
        /// <returns></returns>
        public static bool IsEnabledNetworkAdapter(string name)
        {
            // Stays false unless a matching adapter reports error code 0.
            bool isEnabled = false;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL"));
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["Name"] != null && (string)queryObj["Name"] == name)
                    {
                        LogManager.Instance.Write("Name : " + name);

                        if (queryObj["ConfigManagerErrorCode"] != null)
                        {
                            var errorCode = (uint)queryObj["ConfigManagerErrorCode"];

                            // Config Manager code 0 means the device is working properly. Any
                            // non-zero code, such as 22, leaves this adapter counted as not
                            // enabled, and the search goes on to later adapters with the same
                            // name.
                            if (errorCode == 0)
                            {
                                isEnabled = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return isEnabled;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/hardware/dn932280.aspx
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static DeviceManagerErrorCode GetNetworkAdapterErrorCode(string name)
        {
            // None is returned when no adapter matches the name, or when the query throws before a
            // match is found.
            DeviceManagerErrorCode dmErrorCode = DeviceManagerErrorCode.None;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL"));
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["Name"] != null && (string)queryObj["Name"] == name)
                    {
                        LogManager.Instance.Write("Name : " + name);

                        // Set as soon as the name matches, so a matching adapter that has no error
                        // code gives NoValue, unless a later match with a code overwrites it.
                        dmErrorCode = DeviceManagerErrorCode.NoValue;

                        if (queryObj["ConfigManagerErrorCode"] != null)
                        {
                            var errorCode = (uint)queryObj["ConfigManagerErrorCode"];
                            LogManager.Instance.Write($"ErrorCode : {errorCode}");

                            // The raw value is cast without range checks. For example, code 22
                            // becomes (DeviceManagerErrorCode)22, and a value with no named member
                            // still comes back as its number.
                            dmErrorCode = (DeviceManagerErrorCode)errorCode;

                            // The first match that has a code wins, so the value from an earlier
                            // match with a null code is replaced.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after a match has been seen keeps whatever value was set so far,
                // for example NoValue.
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return dmErrorCode;
        }
    }
}
