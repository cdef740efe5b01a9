/*
 * Answers questions about Windows device-enumeration records by reading their property bags, and
 * turns a device interface path into a device instance id. UsbWatcher uses the single Instance to
 * call IsMtpDevice and GetConnectivityStackVersion when it picks which child nodes of a USB device
 * give its name and its connection interface. Both compatible-id checks look only at the first
 * string in the array.
 */
using System;
using System.Linq;
using Windows.Devices.Enumeration;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection.Usb
{
    /// <summary>
    /// Holds a notification's category, type and raw pointer parameter, all set once by the
    /// constructor.
    /// </summary>
    public sealed class UsbDeviceConnectedEventArgs
    {
        public CONN_NOTI_CATEGORY Category { get;private set; }
        public CONN_NOTI_TYPE Type { get; private set; }
        public IntPtr Param{ get; private set; }

        public UsbDeviceConnectedEventArgs(CONN_NOTI_CATEGORY category, CONN_NOTI_TYPE type, IntPtr param)
        {
            Category = category;
            Type = type;
            Param = param;
        }
    }

	public sealed class UsbConnection
	{
		private static UsbConnection _instance;
		/// <summary>
		/// Created on first access and reused after that; the class keeps no per-instance state.
		/// </summary>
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

		/// <summary>
		/// Returns true only when the DeviceHasProblem property is present and false; a null
		/// device, a null property bag or a missing property all return false.
		/// </summary>
		public bool IsDriverAvailable(DeviceInformation device)
		{
			bool ret = false;
			object isProblem = false;
			if (device != null && device.Properties != null && device.Properties.TryGetValue(UsbWatcher.DeviceHasProblemProperty, out isProblem))
			{
				if (!((bool)isProblem))
				{
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns true when GetConnectivityStackVersion gives 1 or 2.
		/// </summary>
		public bool IsUsbConnectionSupported(DeviceInformation device)
		{
			bool ret = false;
			if (device != null && GetConnectivityStackVersion(device) > 0)
			{
				ret = true;
			}
			return ret;
		}

        public bool IsMtpDevice(DeviceInformation device)
        {
            bool ret = false;
            object compatibleIds = null;
            if(device != null && device.Properties.TryGetValue("System.Devices.CompatibleIds", out compatibleIds))
            {
                string[] ids = compatibleIds as string[];
                if(ids != null)
                {
                    if(ids[0].Contains("MS_COMP_MTP"))
                    {
                        ret = true;
                    }
                }
            }
            
            return ret;
        }

        public bool IsPossibleCheckUsbCapability(DeviceInformation device)
        {
            bool ret = false;
            object parentPropValue = null;
            if(device != null && device.Properties.TryGetValue("System.Devices.Parent", out parentPropValue) && parentPropValue != null)
            {
                ret = true;
            }
            return ret;
        }

        public int GetConnectivityStackVersion(DeviceInformation device)
        {
            int stackVersion = 0;
            object compatibleIds = null;
            if (device.Properties.TryGetValue("System.Devices.CompatibleIds", out compatibleIds))
            {
                string[] ids = compatibleIds as string[];
                if (ids != null)
                {
                    // If the first id contains Class_ff, SubClass_40 and Port_01, the result is 1;
                    // with Class_ff and SubClass_40 but no Port_01 it is 2; any other id, or no
                    // compatible ids at all, gives 0.
                    if (ids[0].Contains("Class_ff") && ids[0].Contains("SubClass_40"))
                    {
                        if (ids[0].Contains("Port_01"))
                        {
                            stackVersion = 1;
                        }
                        else
                        {
                            stackVersion = 2;
                        }
                    }
                }
            }
            return stackVersion;
        }

        public string ConvertUsbPathToUsbId(string usbPath)
        {
            string usbId = string.Empty;
            try
            {
                LogManager.Instance.Write("USB Path : " + usbPath);
                // For example, \\?\USB#A#B#{C} loses its prefix and becomes USB\A\B\{C}, then the
                // last backslash and everything after it are cut, leaving USB\A\B.
                usbId = usbPath.Replace("\\\\?\\", "").Replace("#", "\\");
                usbId = usbId.Substring(0, usbId.LastIndexOf("\\"));
                LogManager.Instance.Write("USB ID : " + usbId);
            }
            catch (Exception e)
            {
                // A null path leaves usbId empty; if the replaced string has no backslash,
                // Substring throws and the replaced but untrimmed string is returned.
                LogManager.Instance.WriteException(e);
            }
            return usbId;
        }
	}
}
