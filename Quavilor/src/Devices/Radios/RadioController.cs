/*
 * Static helpers that report on and switch the machine's radios and network adapters. The Windows
 * Runtime Radio API reads Bluetooth and Wi-Fi state and turns radios on or off, the WLAN client
 * checks for a usable Wi-Fi interface, PeerFinder reports Wi-Fi Direct support, and WMI queries on
 * Win32_NetworkAdapter look up an adapter's ConfigManagerErrorCode by name. The methods share no
 * state and can be called in any order. Most of them catch exceptions, log them through LogManager
 * and fall back to false or a default value.
 */
using Quavilor.Foundation;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Windows.Networking.Proximity;
using Quavilor.Devices.Enums;
using Quavilor.Devices.WiFi;
using static Quavilor.Devices.WiFi.WlanClient;
using static Quavilor.Devices.WiFi.Wlan;

namespace Quavilor.Devices.Radios
{
	public sealed class RadioController
	{
		/// <summary>
		/// True only when the access request reports Allowed; any other status gives false. There
		/// is no try/catch, so an exception from the request reaches the awaiting caller.
		/// </summary>
		public async static Task<bool> IsRadioAccessAllowed()
		{
			LogManager.Instance.Write("", nameof(IsRadioAccessAllowed));
			bool result = false;

			var access = await Radio.RequestAccessAsync();
			if (access == RadioAccessStatus.Allowed)
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Has no await, so the returned task is already complete when the method returns. An
		/// interface in the Connected or Disconnected state counts as available; any other state
		/// does not.
		/// </summary>
		public async static Task<bool> IsWiFiAvailable()
		{
			try
			{
				// The using block disposes the client even when the loop returns early on the
				// first matching interface.
				using (WlanClient client = new WlanClient())
				{
					foreach (WlanInterface item in client.Interfaces)
					{
						if (item.InterfaceState == WlanInterfaceState.Connected || item.InterfaceState == WlanInterfaceState.Disconnected)
						{
							LogManager.Instance.Write("WiFi Available");
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex);
			}

			LogManager.Instance.Write("WiFi Unavailable");
			return false;
		}

		/// <summary>
		/// Available means a Bluetooth radio exists and is On or Off; a Disabled or Unknown radio,
		/// or none at all, gives false.
		/// </summary>
		public async static Task<bool> IsBluetoothAvailable()
		{
			try
			{
				var radios = await Radio.GetRadiosAsync();
				// Only the first Bluetooth radio in the enumeration is considered.
				var bluetooth = radios.FirstOrDefault((x) => { return x.Kind == RadioKind.Bluetooth; });

				if (bluetooth != null && (bluetooth.State == RadioState.On || bluetooth.State == RadioState.Off))
				{
					LogManager.Instance.Write("Bluetooth Available");
					return true;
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
		/// Stricter than IsBluetoothAvailable: only the On state counts, so a radio that is Off
		/// gives false.
		/// </summary>
		public async static Task<bool> IsBluetoothOn()
		{
			var result = false;

			try
			{
				var radios = await Radio.GetRadiosAsync();
				var bluetooth = radios.FirstOrDefault((x) => { return x.Kind == RadioKind.Bluetooth; });
				if (bluetooth != null && bluetooth.State == RadioState.On)
				{
					result = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			LogManager.Instance.Write("= " + result);
			return result;
		}

		public async static Task<bool> TurnOnBluetooth()
		{
			bool result = false;

			try
			{
				// The result of the access request is ignored; success depends only on the status
				// that SetStateAsync returns.
				await Radio.RequestAccessAsync();

				var radios = await Radio.GetRadiosAsync();
				var bluetooth = radios.FirstOrDefault((c) => { return c.Kind == RadioKind.Bluetooth; });
				// A missing radio short-circuits before the await, so no state change is attempted
				// and the result stays false.
				if (bluetooth != null && await bluetooth.SetStateAsync(RadioState.On) == RadioAccessStatus.Allowed)
				{
					result = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			LogManager.Instance.Write("Success : " + result);
			return result;
		}

		public async static Task<bool> IsWiFiOn()
		{
			bool isOn = false;

			try
			{
				var radios = await Radio.GetRadiosAsync();
				var wifi = radios.FirstOrDefault((c) => { return c.Kind == RadioKind.WiFi; });
				if (wifi != null && wifi.State == RadioState.On)
				{
					isOn = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			LogManager.Instance.Write(string.Format("isOn : {0}", isOn));
			return isOn;
		}

		/// <summary>
		/// Same pattern as TurnOnBluetooth, applied to the first Wi-Fi radio.
		/// </summary>
		public async static Task<bool> TurnOnWiFi()
		{
			bool isSuccess = false;

			try
			{
				await Radio.RequestAccessAsync();

				var radios = await Radio.GetRadiosAsync();
				var wifi = radios.FirstOrDefault((x) => { return x.Kind == RadioKind.WiFi; });
				if (wifi != null && await wifi.SetStateAsync(RadioState.On) == RadioAccessStatus.Allowed)
				{
					isSuccess = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			LogManager.Instance.Write(string.Format("isSuccess : {0}", isSuccess));
			return isSuccess;
		}

		/// <summary>
		/// Mirrors TurnOnWiFi but requests the Off state.
		/// </summary>
		public async static Task<bool> TurnOffWiFi()
		{
			bool isSuccess = false;

			try
			{
				await Radio.RequestAccessAsync();

				var radios = await Radio.GetRadiosAsync();
				var wifi = radios.FirstOrDefault((c) => { return c.Kind == RadioKind.WiFi; });
				if (wifi != null && await wifi.SetStateAsync(RadioState.Off) == RadioAccessStatus.Allowed)
				{
					isSuccess = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			LogManager.Instance.Write(string.Format("isSuccess : {0}", isSuccess));
			return isSuccess;
		}

		/// <summary>
		/// Reads the flags synchronously and has no try/catch. Support is reported only when the
		/// Browse flag is set.
		/// </summary>
		public static bool IsWiFiDirectAvailable()
		{
			PeerDiscoveryTypes peerDiscoveryTypes = PeerFinder.SupportedDiscoveryTypes;

			// Bitmask must be defined as 1 for Wi-Fi Direct.
			if ((peerDiscoveryTypes & PeerDiscoveryTypes.Browse) != PeerDiscoveryTypes.Browse)
			{
				LogManager.Instance.Write("Peer discovery using Wi-Fi Direct is not supported.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Name matching uses exact, case-sensitive string equality. A matching adapter counts only
		/// if its ConfigManagerErrorCode is non-null, whatever the value. A match with a null code
		/// leaves the loop searching later adapters.
		/// </summary>
		public static bool IsExistNetworkAdapter(string name)
		{
			bool result = false;

			try
			{
				// The WQL filter already drops adapters without a Name; the null check in the loop
				// still guards the cast.
				SelectQuery query = new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject device in searcher.Get())
				{
					if (device["Name"] != null && (string)device["Name"] == name)
					{
						LogManager.Instance.Write("Name : " + name);

						if (device["ConfigManagerErrorCode"] != null)
						{
							uint code = (uint)device["ConfigManagerErrorCode"];
							LogManager.Instance.Write("ConfigManagerErrorCode : " + code.ToString());
							result = true;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Enabled means a matching adapter reports ConfigManagerErrorCode 0; a non-zero or null
		/// code keeps the search going and yields false if nothing else matches.
		/// </summary>
		public static bool IsEnabledNetworkAdapter(string name)
		{
			bool result = false;

			try
			{
				SelectQuery query = new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject device in searcher.Get())
				{
					if (device["Name"] != null && (string)device["Name"] == name)
					{
						LogManager.Instance.Write("Name : " + name);

						if (device["ConfigManagerErrorCode"] != null && (uint)device["ConfigManagerErrorCode"] == 0)
						{
							result = true;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			return result; ;
		}

		/// <summary>
		/// Returns None when no adapter matches or an exception is thrown. It returns NoValue when
		/// matching adapters exist but none has a code. Otherwise it returns the first code found,
		/// cast directly to the enum.
		/// </summary>
		public static DeviceManagerErrorCode GetNetworkAdapterErrorCode(string name)
		{
			DeviceManagerErrorCode result = DeviceManagerErrorCode.None;

			try
			{
				SelectQuery query = new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Name != NULL");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject device in searcher.Get())
				{
					if (device["Name"] != null && (string)device["Name"] == name)
					{
						LogManager.Instance.Write("Name : " + name);

						// Set before the code check so that a matched adapter without a code
						// reports NoValue rather than None. The loop continues, so a later adapter
						// with the same name and a code overrides it.
						result = DeviceManagerErrorCode.NoValue;
						if (device["ConfigManagerErrorCode"] != null)
						{
							uint code = (uint)device["ConfigManagerErrorCode"];
							LogManager.Instance.Write(string.Format("ErrorCode : {0}", code));
							// The cast does not validate the value, so a code with no named enum
							// member still comes back as that raw number.
							result = (DeviceManagerErrorCode)code;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			return result;
		}
	}
}
