/*
 * Classifies Windows DeviceInformation objects by reading keys from their Properties bag: the
 * driver problem flag, the MTP compatible ID, whether a parent is present, and the connectivity
 * stack version. It also turns a device interface path into an ID and defines the event args that
 * carry a native notification's category, type and raw parameter. Only the first compatible ID is
 * examined in each ID check. UsbConnection is a singleton that is created on first access.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;

namespace Quavilor.ValnoRia.Connection.Usb
{
	public sealed class UsbConnection
	{
		private static UsbConnection _instance;
		public static UsbConnection Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new UsbConnection();
				}
				return _instance;
			}
		}


		public bool IsDriverAvailable(DeviceInformation device)
		{
			bool result = false;

			// A missing problem property gives false, the same as a reported problem; only an
			// explicit false value means the driver is available.
			if (device != null && device.Properties != null && device.Properties.TryGetValue(UsbWatcher.DeviceHasProblemProperty, out object value))
			{
				if (!((bool)value))
				{
					result = true;
				}
			}

			return result;
		}

		public bool IsUsbConnectionSupported(DeviceInformation device)
		{
			bool result = false;
			if (device != null)
			{
				// Any nonzero stack version, 1 or 2, means the connection is supported; 0 means it
				// is not.
				if (GetConnectivityStackVersion(device) > 0)
				{
					result = true;
				}
			}

			return result;
		}

		public bool IsMtpDevice(DeviceInformation device)
		{
			bool result = false;

			if (device != null
				&& device.Properties.TryGetValue("System.Devices.CompatibleIds", out object compatibleIds))
			{
				var compatibleIdsArray = compatibleIds as string[];
				// MS에서 정의한 Windows에서 지원하는 MTP 장치가 귀속되는 스택. Only the first compatible ID is
				// checked.
				if (compatibleIdsArray != null && compatibleIdsArray[0].Contains("MS_COMP_MTP")) // MS에서 정의한 Windows에서 지원하는 MTP 장치가 귀속되는 스택
				{
					result = true;
				}
			}

			return result;
		}

		public bool IsPossibleCheckUsbCapability(DeviceInformation device)
		{
			bool result = false;
			if (device != null
				&& device.Properties.TryGetValue("System.Devices.Parent", out object parent))
			{
				if (parent != null)
				{
					result = true;
				}
			}

			return result;
		}

		public int GetConnectivityStackVersion(DeviceInformation device)
		{
			int result = 0;
			// Unlike IsUsbConnectionSupported, this method does not check device for null first.
			if (device.Properties.TryGetValue("System.Devices.CompatibleIds", out object compatibleIds))
			{
				var compatibleIdsArray = compatibleIds as string[];
				// Example: a first ID containing Class_ff, SubClass_40 and Port_01 gives 1. The
				// same ID without Port_01 gives 2. Without Class_ff or SubClass_40 the result is
				// 0.
				if (compatibleIdsArray != null
					&& compatibleIdsArray[0].Contains("Class_ff")
					&& compatibleIdsArray[0].Contains("SubClass_40"))
				{
					if (compatibleIdsArray[0].Contains("Port_01")) //LegacyStack
					{
						result = 1;
					}
					else //NewStack
					{
						result = 2;
					}
				}
			}

			return result;
		}

		public string ConvertUsbPathToUsbId(string usbPath)
		{
			string result = string.Empty;
			try
			{
				LogManager.Instance.Write("USB Path : " + usbPath);
				// Example: "\\?\A#B#C#D" loses its prefix to become "A#B#C#D", then "A\B\C\D", and
				// the cut at the last backslash gives "A\B\C".
				result = usbPath.Replace("\\\\?\\", "").Replace("#", "\\");
				// If there is no backslash, Substring throws. The result is then left as the
				// replaced string, while a null path leaves the result empty.
				result = result.Substring(0, result.LastIndexOf("\\"));
				LogManager.Instance.Write("USB ID : " + result);
			}
			catch (Exception e)
			{
				LogManager.Instance.WriteException(e);
			}

			return result;
		}
	}

	public sealed class UsbDeviceConnectedEventArgs
	{
		public CONN_NOTI_CATEGORY Category { get; private set; }
		public CONN_NOTI_TYPE Type { get; private set; }
		public IntPtr Param { get; private set; }

		public UsbDeviceConnectedEventArgs(CONN_NOTI_CATEGORY category, CONN_NOTI_TYPE type, IntPtr param)
		{
			Category = category;
			Type = type;
			Param = param;
		}
	}
}
