using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Connection.Usb
{
	/// <summary>
	/// Singleton that drives two native stacks side by side: Version 1 (legacy) and Version 2
	/// (new). The connection list and notification parameters are static and shared by both stacks,
	/// so closing on one stack affects tracked connections of the other.
	/// </summary>
	public class ConnectivityWrapper
	{
		#region Variables
		private IConnectivityStack _stackV1;
		private IConnectivityStack _stackV2;

		private static List<ConnectivityInfo> Connections = new List<ConnectivityInfo>();
		private static ConnectivityWrapper _instance = null;
		/// <summary>
		/// Kept in static fields so the callback delegate inside stays referenced while registered.
		/// Cleanup reuses the same struct with bRegister set to 0 to unregister.
		/// </summary>
		private static CONN_NOTIFICATION_PARAM _notificationParamV1;
		private static CONN_NOTIFICATION_PARAM _notificationParamV2;

		public bool IsUsbOpening { get; private set; }
		public string OpenedDeviceSuid { get; private set; }
		public string OpenedDeviceUsbPath { get; private set; }
		#endregion

		#region Instance Methods
		public static ConnectivityWrapper Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new ConnectivityWrapper();
				}
				return _instance;
			}
		}
		#endregion


		#region Private Methods

		/// <summary>
		/// bRegister = 1 registers the callback. Cleanup flips it to 0 to unregister, so the struct
		/// must persist between the two calls.
		/// </summary>
		private void SetNotificationParam(out CONN_NOTIFICATION_PARAM notificationParam, CONN_NOTIFICATION_CALLBACK callback)
		{
			notificationParam.Header.Type = 1;
			notificationParam.Header.Revision = 1;
			notificationParam.Header.Size = (ushort)Marshal.SizeOf<CONN_NOTIFICATION_PARAM>();
			notificationParam.bRegister = 1;
			notificationParam.Category = CONN_NOTI_CATEGORY.CONN_NOTI_CATEGORY_DEVICE;
			notificationParam.NotiCallback = callback;
		}

		private bool HasOpenedDevice()
		{
			bool result = false;

			if (!string.IsNullOrEmpty(OpenedDeviceSuid))
			{
				result = true;
			}

			LogManager.Instance.Write("hasOpenedDevice : " + result.ToString());
			return result;
		}
		#endregion


		#region Public Methods
		/// <summary>
		/// Does nothing and returns false while another open is in progress. Everything is closed
		/// first, then V2 is opened before V1. Returns true if either stack starts, even if no
		/// device was found.
		/// </summary>
		public bool OpenUsb()
		{
			LogManager.Instance.Write("IsUsbOpening : " + IsUsbOpening.ToString());

			bool result = false;

			if (!IsUsbOpening)
			{
				CONN_ERROR errV2 = CONN_ERROR.CONN_ERROR_FAILURE;
				CloseUsb(); // 먼저 모두 닫아주고 시작

				IsUsbOpening = true;

				_stackV2 = new ConnectivityStackV2();
				_stackV1 = new ConnectivityStackV1();

				errV2 = OpenUsb(_stackV2);
				CONN_ERROR errV1 = OpenUsb(_stackV1);

				if (errV1 == CONN_ERROR.CONN_ERROR_NO_ERROR || errV2 == CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					result = true;
				}

				IsUsbOpening = false;
			}

			return result;
		}

		/// <summary>
		/// Order is Startup, StackOpen, register notifications, list devices, open the first
		/// device. Any failing step runs Cleanup on this stack and returns its error.
		/// LIB_ALREADY_STARTED counts as success. Finding no device still returns NO_ERROR.
		/// </summary>
		private CONN_ERROR OpenUsb(IConnectivityStack connectivityStack)
		{
			LogManager.Instance.Write("In");

			CONN_ERROR err = CONN_ERROR.CONN_ERROR_FAILURE;

			if (connectivityStack != null)
			{
				err = connectivityStack.Startup();
				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR && err != CONN_ERROR.CONN_ERROR_LIB_ALREADY_STARTED)
				{
					LogManager.Instance.Write("Startup Failed : " + err.ToString());
					Cleanup(connectivityStack);
					return err;
				}

				IntPtr stackHandle = IntPtr.Zero;
				err = connectivityStack.StackOpen(out stackHandle);
				// The handle is stored before the error check, so Cleanup can close a handle
				// returned alongside a failure.
				connectivityStack.StackHandle = stackHandle;
				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					LogManager.Instance.Write("StackOpen Failed : " + err.ToString());
					Cleanup(connectivityStack);
					return err;
				}

				//// ConnectionType(USB, UDP), Error 관련 Notification 을 획득하기 위해 호출
				if (connectivityStack.Version == 1)
				{
					SetNotificationParam(out _notificationParamV1, DeviceNotificationCallbackV1);
					err = connectivityStack.StackRegisterNotification(stackHandle, ref _notificationParamV1);
				}
				else
				{
					SetNotificationParam(out _notificationParamV2, DeviceNotificationCallbackV2);
					err = connectivityStack.StackRegisterNotification(stackHandle, ref _notificationParamV2);
				}

				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					LogManager.Instance.Write("StackRegisterNotification Failed : " + err.ToString());
					Cleanup(connectivityStack);
					return err;
				}

				//// 연결된 Device 리스트를 획득
				List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(connectivityStack);

				if (deviceInfos.Any()) // device 가 조회된다면
				{
					OpenDevice(connectivityStack, deviceInfos.FirstOrDefault());
				}
				else
				{
					LogManager.Instance.Write("No device information");
				}
			}

			return err;
		}

		public void CloseUsb()
		{
			LogManager.Instance.Write("In");

			Cleanup(_stackV2);
			Cleanup(_stackV1);
			_stackV2 = null;
			_stackV1 = null;

			IsUsbOpening = false;
		}

		/// <summary>
		/// Never returns null. On a failure other than NOT_READY, the whole stack is torn down via
		/// Cleanup, not just left empty.
		/// </summary>
		public List<CONN_DEVICE_INFO> GetDeviceList(IConnectivityStack connectivityStack)
		{
			List<CONN_DEVICE_INFO> deviceInfos = new List<CONN_DEVICE_INFO>();

			CONN_ERROR err = CONN_ERROR.CONN_ERROR_FAILURE;
			int deviceCnt = 0;
			IntPtr deviceInfo = IntPtr.Zero;

			if (connectivityStack != null)
			{
				// CONN_ERROR_NOT_READY 가 발생할 경우, 최대 3회 retry합니다.
				for (int i = 0; i < 3; i++)
				{
					err = connectivityStack.GetDeviceList(out deviceInfo, out deviceCnt);
					if (err != CONN_ERROR.CONN_ERROR_NOT_READY)
					{
						break;
					}
					LogManager.Instance.Write("GetDeviceList Retry");
					Task.Delay(500).Wait();
				}
				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					LogManager.Instance.Write("GetDeviceList Failed : " + err.ToString());
					Cleanup(connectivityStack);
					return deviceInfos;
				}
				// 검색된 device가 존재할 경우
				if (deviceInfo != IntPtr.Zero)
				{
					IntPtr temp = deviceInfo;
					for (int i = 0; i < deviceCnt; i++)
					{
						// ptr to array
						CONN_DEVICE_INFO info = Marshal.PtrToStructure<CONN_DEVICE_INFO>(temp);
						deviceInfos.Add(info);
						// deviceInfo는 검색된 device의 리스트 배열입니다.
						temp = new IntPtr(temp.ToInt64() + Marshal.SizeOf<CONN_DEVICE_INFO>());
					}

					// Called only after every entry has been copied into managed structs, so the
					// returned list does not depend on the native buffer.
					err = connectivityStack.GetDeviceListFree(deviceInfo);
					if (err != CONN_ERROR.CONN_ERROR_NO_ERROR)
					{
						LogManager.Instance.Write("GetDeviceListFree Failed : " + err.ToString());
					}
				}

				LogManager.Instance.Write("deviceInfos Count : " + deviceInfos.Count.ToString());
			}
			return deviceInfos;
		}

		/// <summary>
		/// Uses V2 when it holds an open device handle, otherwise V1.
		/// </summary>
		public bool OpenConnection(ref ConnectivityInfo connectivityInfo)
		{
			bool result = false;
			CONN_ERROR error = CONN_ERROR.CONN_ERROR_FAILURE;

			if (_stackV2.DeviceHandle != IntPtr.Zero)
			{
				error = OpenConnection(_stackV2, ref connectivityInfo);
			}
			else
			{
				error = OpenConnection(_stackV1, ref connectivityInfo);
			}

			if (error == CONN_ERROR.CONN_ERROR_NO_ERROR)
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Only a successful open is added to Connections. The stack Version is stamped first, so
		/// later closes pick the matching stack.
		/// </summary>
		public CONN_ERROR OpenConnection(IConnectivityStack connectivityStack, ref ConnectivityInfo connectivityInfo)
		{
			LogManager.Instance.Write("In");

			CONN_ERROR err = CONN_ERROR.CONN_ERROR_NO_ERROR;

			if (connectivityStack != null)
			{
				IntPtr connectionHandle = IntPtr.Zero;
				connectivityInfo.Version = connectivityStack.Version;

				// Param is passed by ref, so the port logged below is whatever the stack wrote
				// back.
				err = connectivityStack.ConnectionOpen(connectivityStack.DeviceHandle, ref connectivityInfo.Param, out connectionHandle);
				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					LogManager.Instance.Write("ConnectionOpen Failed : " + err.ToString());
					return err;
				}
				connectivityInfo.Handle = connectionHandle;
				Connections.Add(connectivityInfo);
				LogManager.Instance.Write("actualPort : " + connectivityInfo.Param.Port.ToString());
			}

			return err;
		}

		public void CloseConnections()
		{
			if (Connections.Any())
			{
				// Walks backwards because CloseConnection removes entries from the list. Clear
				// then drops any entry whose stack was null.
				for (int i = Connections.Count - 1; i >= 0; i--)
				{
					IConnectivityStack usingStack = null;
					if (Connections[i].Version == 1)
					{
						usingStack = _stackV1;
					}
					else
					{
						usingStack = _stackV2;
					}

					if (usingStack != null)
					{
						CloseConnection(usingStack, Connections[i]);
					}
				}

				Connections.Clear();
			}
		}

		/// <summary>
		/// Closes only the first connection with this port. An unknown port does nothing.
		/// </summary>
		public void CloseConnection(int port)
		{
			ConnectivityInfo connectionInfo = Connections.FirstOrDefault(x => x.Param.Port == port);
			if (connectionInfo != null)
			{
				IConnectivityStack usingStack = null;
				if (connectionInfo.Version == 1)
				{
					usingStack = _stackV1;
				}
				else
				{
					usingStack = _stackV2;
				}

				CloseConnection(usingStack, connectionInfo);
			}
		}

		/// <summary>
		/// The entry stays in the list when the stack is null. The native close is skipped for a
		/// zero handle.
		/// </summary>
		private void CloseConnection(IConnectivityStack connectivityStack, ConnectivityInfo connection)
		{
			if (connection != null)
			{
				LogManager.Instance.Write("Port : " + connection.Param.Port.ToString());

				if (connectivityStack != null)
				{
					if (connection.Handle != IntPtr.Zero)
					{
						connectivityStack.ConnectionClose(connection.Handle);
					}
					Connections.Remove(connection);
				}
			}
		}

		/// <summary>
		/// Teardown order is device and connections, unregister, StackClose, then library Cleanup.
		/// The library Cleanup runs even when no stack handle was open.
		/// </summary>
		private void Cleanup(IConnectivityStack connectivityStack)
		{
			LogManager.Instance.Write("In");

			if (connectivityStack != null)
			{
				// Device 를 Close 한다.
				CloseDevice(connectivityStack);

				if (connectivityStack.StackHandle != IntPtr.Zero)
				{
					// Device 에 등록된 Notification 을 해제한다.
					if (connectivityStack.Version == 1)
					{
						_notificationParamV1.bRegister = 0;
						connectivityStack.StackRegisterNotification(connectivityStack.StackHandle, ref _notificationParamV1);
					}
					else
					{
						_notificationParamV2.bRegister = 0;
						connectivityStack.StackRegisterNotification(connectivityStack.StackHandle, ref _notificationParamV2);
					}

					// stack 을 Close 한다.
					connectivityStack.StackClose(connectivityStack.StackHandle);
					connectivityStack.StackHandle = IntPtr.Zero;
					LogManager.Instance.Write("StackClose Complete");
				}

				// connectivity-framework 를 Cleanup 한다.
				connectivityStack.Cleanup();
			}
			LogManager.Instance.Write("Out");
		}

		private void OpenUdpConnection(IConnectivityStack connectivityStack)
		{
			LogManager.Instance.Write("In");
			// Every device opened gets exactly one UDP connect on this fixed port.
			ConnectivityInfo connectivityInfo = new ConnectivityInfo(CONN_TYPE.CONN_CONNECT, CONN_PROTO.CONN_PROTO_UDP, 45919);

			OpenConnection(connectivityStack, ref connectivityInfo);
		}

		/// <summary>
		/// V2 is tried first. Only the first listed device on the first stack that lists any is
		/// opened.
		/// </summary>
		public void OpenDevice()
		{
			if (_stackV2 != null)
			{
				List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(_stackV2);
				if (deviceInfos?.Count > 0)
				{
					OpenDevice(_stackV2, deviceInfos.FirstOrDefault());
					return;
				}
			}

			if (_stackV1 != null)
			{
				List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(_stackV1);
				if (deviceInfos?.Count > 0)
				{
					OpenDevice(_stackV1, deviceInfos.FirstOrDefault());
					return;
				}
			}
		}

		public void OpenDevice(string deviceInstancePath)
		{
			LogManager.Instance.Write("Device Instance Path : " + deviceInstancePath);

			// Turns an instance path into the form found inside DevicePath, e.g. "usb\a\b" becomes
			// "USB#A#B", matched by substring.
			deviceInstancePath = deviceInstancePath.Replace("\\", "#").ToUpper();

			// Both stacks are tried, so each may open a matching device.
			OpenDevice(_stackV2, deviceInstancePath);
			OpenDevice(_stackV1, deviceInstancePath);
		}

		private void OpenDevice(IConnectivityStack connectivityStack, string deviceInstancePath)
		{
			if (connectivityStack != null)
			{
				CONN_DEVICE_INFO deviceInfo = GetDeviceList(connectivityStack).FirstOrDefault(x => x.DevicePath.Contains(deviceInstancePath));
				// Only an entry with a non-empty Suid is opened.
				if (!string.IsNullOrEmpty(deviceInfo.Suid))
				{
					OpenDevice(connectivityStack, deviceInfo);
					return;
				}
			}
		}

		/// <summary>
		/// Any device already open on this stack, and every tracked connection, is closed first.
		/// </summary>
		private void OpenDevice(IConnectivityStack connectivityStack, CONN_DEVICE_INFO deviceInfo)
		{
			LogManager.Instance.Write("In");

			CONN_ERROR err = CONN_ERROR.CONN_ERROR_FAILURE;
			if (connectivityStack != null && !string.IsNullOrEmpty(deviceInfo.Suid))
			{
				// 기존 device가 열려있다면 닫아낸다.
				CloseDevice(connectivityStack);

				IntPtr deviceHandle = IntPtr.Zero;

				LogManager.Instance.Write("Suid : " + deviceInfo.Suid);
				LogManager.Instance.Write("Device Path : " + deviceInfo.DevicePath);
				err = connectivityStack.DeviceOpen(connectivityStack.StackHandle, deviceInfo.Suid, out deviceHandle);
				connectivityStack.DeviceHandle = deviceHandle;
				// Set before the result is checked, so HasOpenedDevice reports true even after
				// DeviceOpen fails.
				OpenedDeviceSuid = deviceInfo.Suid;
				OpenedDeviceUsbPath = deviceInfo.DevicePath;
				if (err == CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					//UDP 연결
					OpenUdpConnection(connectivityStack);
				}
				else
				{
					LogManager.Instance.Write("DeviceOpen Failed : " + err.ToString());
				}
			}

			LogManager.Instance.Write("Out");
		}

		/// <summary>
		/// CloseConnections closes tracked connections of both stacks, not only this one. Suid and
		/// path are cleared only when a device handle was open.
		/// </summary>
		private void CloseDevice(IConnectivityStack connectivityStack)
		{
			LogManager.Instance.Write("In");

			if (connectivityStack != null)
			{
				// Device 에 연결된 connection 을 Close 한다.
				CloseConnections();
				LogManager.Instance.Write("CloseConnections Complete");

				// 호출 전에 현재 Device 핸들이 Invalid 하지 않은 경우.
				if (connectivityStack.DeviceHandle != IntPtr.Zero)
				{
					connectivityStack.DeviceClose(connectivityStack.DeviceHandle); // Device 를 닫는다.
					connectivityStack.DeviceHandle = IntPtr.Zero;
					OpenedDeviceSuid = string.Empty;
					OpenedDeviceUsbPath = string.Empty;
					LogManager.Instance.Write("DeviceClose Complete");
				}
			}

			LogManager.Instance.Write("Out");
		}
		#endregion

		#region Notification Methods
		/// <summary>
		/// Static entry points tag the stack version and route into the singleton.
		/// </summary>
		private static void DeviceNotificationCallbackV1(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param)
		{
			ConnectivityWrapper.Instance.DeviceNotificationCallback(1, Category, Type, Param);
		}

		private static void DeviceNotificationCallbackV2(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param)
		{
			ConnectivityWrapper.Instance.DeviceNotificationCallback(2, Category, Type, Param);
		}

		public void DeviceNotificationCallback(int version, CONN_NOTI_CATEGORY category, CONN_NOTI_TYPE type, IntPtr param)
		{
			LogManager.Instance.Write("Category " + category.ToString() + " Type : " + type.ToString());

			IConnectivityStack connectivityStack = null;
			if (version == 1)
				connectivityStack = _stackV1;
			else
				connectivityStack = _stackV2;

			// Each handler runs on a thread pool timer after 50 ms and takes lock(this), so the
			// handlers run one at a time.
			switch (type)
			{
				case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEATTACH: // attach
                    // Device 정보 갱신
                    {
						ThreadPoolTimer.CreateTimer((c) =>
						{
							lock (this)
							{
								List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(connectivityStack);

								if (deviceInfos.Any()) // device가 조회된다면
								{
                                    // 첫번째 device를 연결한다.
                                    OpenDevice(connectivityStack, deviceInfos.FirstOrDefault());
								}
							}
						}, TimeSpan.FromMilliseconds(50));
					}
					break;
				case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEADD: // add
                    // Ignored while a device is open. Param is copied now, before the deferred
                    // work runs. An empty Suid falls back to the first listed device.
                    if (!HasOpenedDevice())
					{
						CONN_DEVICE_INFO deviceInfo = Marshal.PtrToStructure<CONN_DEVICE_INFO>(param);
						ThreadPoolTimer.CreateTimer((c) =>
						{
							lock (this)
							{
								if (string.IsNullOrEmpty(deviceInfo.Suid))
								{
									List<CONN_DEVICE_INFO> deviceInfos = GetDeviceList(connectivityStack);
									deviceInfo = deviceInfos.FirstOrDefault();
								}
								OpenDevice(connectivityStack, deviceInfo);
							}
						}, TimeSpan.FromMilliseconds(50));
					}
					break;
				case CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEREMOVE: // remove
					{
						// An empty Suid closes the current device unconditionally. A different
						// Suid is ignored.
						CONN_DEVICE_INFO deviceInfo = Marshal.PtrToStructure<CONN_DEVICE_INFO>(param);
						ThreadPoolTimer.CreateTimer((c) =>
						{
							lock (this)
							{
								if (string.IsNullOrEmpty(deviceInfo.Suid))
								{
									CloseDevice(connectivityStack);
								}
								else
								{
									LogManager.Instance.Write("Opened Device SUID : " + OpenedDeviceSuid);
									LogManager.Instance.Write("Remove Device SUID : " + deviceInfo.Suid);
									if (deviceInfo.Suid == OpenedDeviceSuid)
									{
										CloseDevice(connectivityStack);
										// Falls back to any other listed device, V2 first.
										OpenDevice();
									}
								}
							}
						}, TimeSpan.FromMilliseconds(50));
					}
					break;
				default:
					break;
			}
		}
		#endregion

	}
}
