/*
 * Opens USB connectivity through two native stack versions. OpenUsb first closes anything already
 * open, then builds fresh V2 and V1 stacks and opens each in turn. For each stack it runs startup,
 * opens the stack, registers a version-specific notification callback, lists devices and hands the
 * first device to OpenDevice. The overall result is true if either stack opens. IsUsbOpening is
 * true for the whole attempt, so a call made meanwhile returns false without touching the stacks.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Connection.Usb
{
	public partial class ConnectivityWrapper
	{
		#region Public Methods
		public bool OpenUsb()
		{
			LogManager.Instance.Write("IsUsbOpening : " + IsUsbOpening.ToString());

			bool result = false;

			if (!IsUsbOpening)
			{
				CONN_ERROR errV2 = CONN_ERROR.CONN_ERROR_FAILURE;
				// 먼저 모두 닫아주고 시작. This runs before the flag is set and the stacks are replaced, so
				// the old stacks are closed first.
				CloseUsb(); // 먼저 모두 닫아주고 시작

				IsUsbOpening = true;

				_stackV2 = new ConnectivityStackV2();
				_stackV1 = new ConnectivityStackV1();

				// V2 is opened before V1, and V1 is tried even when V2 fails.
				errV2 = OpenUsb(_stackV2);
				CONN_ERROR errV1 = OpenUsb(_stackV1);

				// One working stack is enough for success.
				if (errV1 == CONN_ERROR.CONN_ERROR_NO_ERROR || errV2 == CONN_ERROR.CONN_ERROR_NO_ERROR)
				{
					result = true;
				}

				IsUsbOpening = false;
			}

			return result;
		}

		private CONN_ERROR OpenUsb(IConnectivityStack connectivityStack)
		{
			LogManager.Instance.Write("In");

			CONN_ERROR err = CONN_ERROR.CONN_ERROR_FAILURE;

			if (connectivityStack != null)
			{
				// LIB_ALREADY_STARTED counts as success, so a library left running can still be
				// used.
				err = connectivityStack.Startup();
				if (err != CONN_ERROR.CONN_ERROR_NO_ERROR && err != CONN_ERROR.CONN_ERROR_LIB_ALREADY_STARTED)
				{
					LogManager.Instance.Write("Startup Failed : " + err.ToString());
					Cleanup(connectivityStack);
					return err;
				}

				IntPtr stackHandle = IntPtr.Zero;
				err = connectivityStack.StackOpen(out stackHandle);
				// The handle is stored on the stack before err is checked.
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
					// Each version fills its own notification field, so each registration gets its
					// own struct and callback by reference.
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

				// Only the first listed device is opened. An empty list still leaves err at
				// NO_ERROR.
				if (deviceInfos.Any()) // device 가 조회된다면
				{
					OpenDevice(connectivityStack, deviceInfos.FirstOrDefault());
				}
				else
				{
					LogManager.Instance.Write("No device information");
				}
			}

			// The return value comes from notification registration; OpenDevice's outcome does not
			// change it. A null stack returns FAILURE.
			return err;
		}
		#endregion
	}
}
