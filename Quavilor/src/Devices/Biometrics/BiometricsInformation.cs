/*
 * Reports whether the machine has at least one enabled device in a fixed device-interface class.
 * It queries Windows device enumeration and stops at the first enabled match.
 */
using Quavilor.Foundation.Diagnostics;
using Windows.Devices.Enumeration;

namespace Quavilor.Devices.Biometrics {
	using System;
	using System.Threading.Tasks;

	/// <summary>Provides biometrics based testability.</summary>
	public sealed class BiometricsInformation {
		#region Methods

		/// <summary>생체인식 장치가 지원하는지 확인합니다. </summary>
		/// <returns>생체인식 장치 지원여부</returns>
		public static async Task<bool> HasBiometricDeviceAsync() {
			bool ret = false;

			try {
				foreach (var item in await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{e2b5183a-99ea-4cc3-ad6b-80ca8d715b80}\"")) {
					if(item.IsEnabled) {
						ret = true;
						break;
					}
				}
			} catch (System.Exception err) {
				// Any exception from the query is logged and swallowed, so the method returns
				// false instead of throwing.
				LogManager.Instance.Write("Exception : " + err, "HasBiometricDeviceAsync", @"D:\Quavilor Flow\Sources\v4.5.8.0\EvvoDex(UWP)\Devices\Biometrics\BiometricsInformation.cs", 33);
			}

			// The final result is logged on every call, including after a caught exception.
			LogManager.Instance.Write("Has Biometric Device : " + ret.ToString(), "HasBiometricDeviceAsync", @"D:\Quavilor Flow\Sources\v4.5.8.0\EvvoDex(UWP)\Devices\Biometrics\BiometricsInformation.cs", 36);
			return ret;
		}
		#endregion
	}
}
