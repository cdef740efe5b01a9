/*
 * Reads the local Bluetooth address through Windows device enumeration and converts it between
 * text and numeric forms. GetLocalPhysicalAddress cuts a colon-separated address out of a device
 * ID. GetLocalBluetoothAddress strips the colons and parses the rest as hexadecimal.
 * ConvertPhysicalAddress turns a number back into the colon form. Errors are logged and produce an
 * empty string or 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace Quavilor.Devices.Bluetooth {
	/// <summary>Provides Bluetooth based testability.</summary>
	public sealed class BluetoothInformation {
		#region Methods

		/// <summary>주변장치(Bluetooth)의 물리주소를 가져옵니다.</summary>
		/// <returns>주변장치(Bluetooth)의 물리주소</returns>
		public static async Task<ulong> GetLocalBluetoothAddress() {
			ulong bluetoothAddress = 0;

			try {
				string bluetoothAddressString = await GetLocalPhysicalAddress();
				bluetoothAddressString = bluetoothAddressString.Replace(":", "");
				bluetoothAddress = Convert.ToUInt64(bluetoothAddressString, 16);
			} catch (Exception err) {
				LogManager.Instance.Write("Exception : " + err, "GetLocalBluetoothAddress", @"D:\Quavilor Flow\Sources\v4.5.8.0\EvvoDex(UWP)\Devices\Bluetooth\BluetoothInformation.cs", 26);
			}

			return bluetoothAddress;
		}

		/// <summary>Bluetooth 물리주소를 가져옵니다.</summary>
		/// <returns>The task object representing the asynchronous operation.</returns>
		public static async Task<string> GetLocalPhysicalAddress() {
			string localPhysicalAddress = string.Empty;

			// 기기 장치 정보를 가져온다.
			try {
				DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());

				string deviceId = @"Bluetooth#Bluetooth";
				string address = "00:11:22:33:44:55";
				foreach (DeviceInformation device in devices) {
					if(device.Id.Contains(deviceId)) {
						// The address is read starting at index 19, the marker's length, for 17
						// characters, the length of the sample address, and is upper-cased.
						localPhysicalAddress = device.Id.Substring(deviceId.Length, address.Length).ToUpper();
						break;
					}
				}
			} catch (Exception err) {
				LogManager.Instance.Write("Exception : " + err, "GetLocalPhysicalAddress", @"D:\Quavilor Flow\Sources\v4.5.8.0\EvvoDex(UWP)\Devices\Bluetooth\BluetoothInformation.cs", 56);
			}

			return localPhysicalAddress;
		}

		/// <summary>Bluetooth 물리적인 주소를 변환합니다.</summary>
		/// <param name="bluetoothAddress">Bluetooth 물리적인 주소</param>
		/// <returns>Bluetooth 물리적인 주소</returns>
		public static string ConvertPhysicalAddress(ulong bluetoothAddress) {
			// 12자리 문자열 장치 ID를 생성한다.
			string bluetoothAddressString = bluetoothAddress.ToString("X12");

			// 16진수 형식으로 변환한다.
			bluetoothAddressString = string.Join(":", Enumerable.Range(0, 6).Select(i => bluetoothAddressString.Substring(i * 2, 2)));

			// For example, 0x001122334455 formats as "001122334455" and becomes
			// "00:11:22:33:44:55".
			return bluetoothAddressString;
		}
		#endregion
	}
}
