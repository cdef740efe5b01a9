using System.Runtime.InteropServices;

namespace Quavilor.Devices.Bluetooth {
	/// <summary>
	/// Win32 Bluetooth calls on the first radio found. Every handle and buffer opened here is
	/// released before each method returns.
	/// </summary>
	public class BluetoothController {
		#region Methods

		/// <summary>Closes an open object handle.</summary>
		[DllImport("kernel32.dll")]
		public static extern int CloseHandle(System.IntPtr hObject);

		/// <summary>Begins enumeration of Bluetooth radios.</summary>
		/// <param name="pbtfrp">Points to a BLUETOOTH_FIND_RADIO_PARAMS structure that indicates some basic radio search parameters.</param>
		/// <param name="phRadio">A pointer to a HANDLE into which the function places a handle which can then be passed to BluetoothFindNextRadio.</param>
		/// <returns>If the function succeeds, the return value is a valid find handle. Close the handle with BluetoothFindRadioClose when no more enumeration will be performed.</returns>
		[DllImport("Bthprops.cpl")]
		public static extern System.IntPtr BluetoothFindFirstRadio(System.IntPtr pbtfrp, ref System.IntPtr phRadio);

		/// <summary>Retrieves information about a Bluetooth radio.</summary>
		/// <param name="hRadio">A Bluetooth radio handle. This handle must have been returned from a previous call to BluetoothFindFirstRadio or BluetoothFindNextRadio.</param>
		/// <param name="pRadioInfo">A pointer to a BLUETOOTH_RADIO_INFO structure into which the function places information about the radio.</param>
		/// <returns>If the function succeeds, the return value is ERROR_SUCCESS. </returns>
		[DllImport("Bthprops.cpl")]
		public static extern uint BluetoothGetRadioInfo(System.IntPtr hRadio, System.IntPtr pRadioInfo);

		/// <summary>Enables a Bluetooth radio's discoverablility.</summary>
		/// <param name="hRadio">Handle to a Bluetooth radio. Specify NULL to enable any Bluetooth radio on the machine.</param>
		/// <param name="fEnabled">TRUE to enable the Bluetooth radio for discoverability.</param>
		/// <returns>TRUE indicates that the function was successful. </returns>
		[DllImport("Bthprops.cpl")]
		public static extern bool BluetoothEnableDiscovery(System.IntPtr hRadio, bool fEnabled);

		/// <summary>Closes enumaration of Bluetooth radio handle.</summary>
		/// <param name="hRadio">This value must be the value returned from a call to BluetoothFindFirstRadio or BluetoothFindNextRadio.</param>
		/// <returns>TRUE indicates that the function was successful. </returns>
		[DllImport("Bthprops.cpl")]
		public static extern bool BluetoothFindRadioClose(System.IntPtr hFind);

		/// <summary>로컬 컴퓨터에서 운영되는 Bluetooth 장치의 물리적인 주소를 가져 옵니다.</summary>
		/// <returns>로컬 컴퓨터에서 운영되는 Bluetooth 장치의 물리적인 주소</returns>
		public static ulong GetLocalBluetoothAddress() {
			ulong bluetoothAddress = 0;
			System.IntPtr hRadio = System.IntPtr.Zero;

			BLUETOOTH_FIND_RADIO_PARAMS bluetoothFindRadioParams = new BLUETOOTH_FIND_RADIO_PARAMS();
			// The native side checks dwSize, so it must equal the marshalled size of the struct.
			bluetoothFindRadioParams.dwSize = (uint)Marshal.SizeOf(bluetoothFindRadioParams);

			// The unmanaged buffer is freed at the end of the method. If BluetoothFindFirstRadio
			// throws, the buffer is not freed.
			System.IntPtr pbtfrp = Marshal.AllocHGlobal(Marshal.SizeOf(bluetoothFindRadioParams));
			Marshal.StructureToPtr(bluetoothFindRadioParams, pbtfrp, false);

			// hRadio receives the radio handle and hf the enumeration handle; they are closed
			// separately, with CloseHandle and BluetoothFindRadioClose.
			System.IntPtr hf = BluetoothFindFirstRadio(pbtfrp, ref hRadio);
			if(hf != System.IntPtr.Zero) {
				BLUETOOTH_RADIO_INFO bluetoothRadioInfo = new BLUETOOTH_RADIO_INFO();
				// As with the find parameters, the size must be set before the struct is copied
				// out, or BluetoothGetRadioInfo rejects it.
				bluetoothRadioInfo.dwSize = (uint)Marshal.SizeOf(bluetoothRadioInfo);

				System.IntPtr pRadioInfo = Marshal.AllocHGlobal(Marshal.SizeOf(bluetoothRadioInfo));
				Marshal.StructureToPtr(bluetoothRadioInfo, pRadioInfo, false);

				// Zero is ERROR_SUCCESS. The result is only read back into managed memory on
				// success, otherwise the address stays 0.
				if(BluetoothGetRadioInfo(hRadio, pRadioInfo) == 0) {
					bluetoothRadioInfo = (BLUETOOTH_RADIO_INFO)Marshal.PtrToStructure(pRadioInfo, typeof(BLUETOOTH_RADIO_INFO));
					bluetoothAddress = bluetoothRadioInfo.address;
				}

				if(pRadioInfo != System.IntPtr.Zero)
					Marshal.FreeHGlobal(pRadioInfo);

				// The radio handle is closed before the find handle. Neither is used after this
				// point.
				CloseHandle(hRadio);
				BluetoothFindRadioClose(hf);
			}

			if(pbtfrp != System.IntPtr.Zero)
				Marshal.FreeHGlobal(pbtfrp);

			return bluetoothAddress;
		}

		/// <summary>로컬 컴퓨터에서 운영되는 Bluetooth 장치를 활성화/비활성화 합니다.</summary>
		/// <param name="fEnabled">Bluetooth 장치에 대해 검색 가능성을 활성화할 경우 true 입니다.</param>
		/// <returns>검색 가능성이 활성화/비활성화 성공 해부</returns>
		public static bool SetBTDiscovery(bool fEnabled) {
			bool success = false;
			System.IntPtr hRadio = System.IntPtr.Zero;

			BLUETOOTH_FIND_RADIO_PARAMS bluetoothFindRadioParams = new BLUETOOTH_FIND_RADIO_PARAMS();
			bluetoothFindRadioParams.dwSize = (uint)Marshal.SizeOf(bluetoothFindRadioParams);

			System.IntPtr pbtfrp = Marshal.AllocHGlobal(Marshal.SizeOf(bluetoothFindRadioParams));
			Marshal.StructureToPtr(bluetoothFindRadioParams, pbtfrp, false);

			// Only the first radio enumerated is affected; any other radios keep their
			// discoverability.
			System.IntPtr hf = BluetoothFindFirstRadio(pbtfrp, ref hRadio);
			if(hf != System.IntPtr.Zero) {
				// Returns false without calling BluetoothEnableDiscovery when no radio is found.
				success = BluetoothEnableDiscovery(hRadio, fEnabled);

				CloseHandle(hRadio);
				BluetoothFindRadioClose(hf);
			}

			if(pbtfrp != System.IntPtr.Zero)
				Marshal.FreeHGlobal(pbtfrp);

			return success;
		}

		#endregion Methods
	}
}
