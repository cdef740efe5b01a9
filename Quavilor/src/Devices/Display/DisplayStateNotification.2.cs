/*
 * Tracks whether the console display is on by subscribing, through powrprof.dll, to power-setting
 * change callbacks for the console display state setting. Subscription is lazy: the first handler
 * added to DisplayStateChanged registers the native callback, and removing the last handler
 * unregisters it. Each change callback updates IsDisplayOn from the setting's data byte and then
 * raises the event with the new value. The registration handle and the subscribe parameters are
 * static and shared by every subscriber.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Devices.Display
{
    /// <summary>
    /// Provides methods to detects display on/off state.
    /// </summary>
    public class DisplayStateNotification
    {
        #region Global Variables

        /// <summary>
        /// Flag telling PowerSettingRegisterNotification that the recipient is a callback structure
        /// rather than a window handle.
        /// </summary>
        const uint DEVICE_NOTIFY_CALLBACK = 2;
        /// <summary>
        /// Callback Type value for a power-setting change; DisplayStateCallback ignores every other
        /// type.
        /// </summary>
        const uint PBT_POWERSETTINGCHANGE = 0x8013;

        public delegate uint DEVICE_NOTIFY_CALLBACK_ROUTINE(
            IntPtr Context,
            uint Type,
            IntPtr Setting);

        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }

        [DllImport(@"powrprof.dll",
            SetLastError = false, 
            CharSet = CharSet.Unicode, 
            PreserveSig = true, 
            CallingConvention = CallingConvention.Winapi, 
            EntryPoint = "PowerSettingRegisterNotification")]
        private static extern uint PowerSettingRegisterNotification(
                ref Guid SettingGuid,
                uint Flags,
                ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient,
                out IntPtr RegistrationHandle);

        [DllImport(@"powrprof.dll",
            SetLastError = false,
            CharSet = CharSet.Unicode,
            PreserveSig = true,
            CallingConvention = CallingConvention.Winapi,
            EntryPoint = "PowerSettingUnregisterNotification")]
        private static extern uint PowerSettingUnregisterNotification(
                IntPtr RegistrationHandle);

        /// <summary>
        /// Pack = 1 and a single byte Data field let PtrToStructure read just the first byte of the
        /// data that follows DataLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("{6fe69556-704a-47a0-8f24-c28d936fda47}");

        /// <summary>
        /// Zero means no registration is active; UnregisterDisplayStateNotification checks this
        /// before calling the native API.
        /// </summary>
        private static IntPtr _displayHandle = IntPtr.Zero;

        /// <summary>
        /// Kept in a static field so the callback delegate inside stays reachable from managed code
        /// while native code may still call it.
        /// </summary>
        private static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _parameters;

        /// <summary>
        /// Starts true, before any callback has arrived.
        /// </summary>
        public static bool IsDisplayOn { get; private set; } = true;

        #endregion

        #region Display state changed

        private static EventHandler<bool> _displayStateChanged = null;
        public static event EventHandler<bool> DisplayStateChanged
        {
            add
            {
                // Registration happens only when the handler list goes from empty to non-empty, so
                // several subscribers share one native registration.
                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    RegisterDisplayStateNotification();
                }
                _displayStateChanged += value;
            }
            remove
            {
                _displayStateChanged -= value;
                // Removing the last handler leaves the delegate null, which releases the native
                // registration.
                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    UnregisterDisplayStateNotification();
                }
            }
        }

        #endregion

        #region Register/Unregister Notification

        private static void RegisterDisplayStateNotification()
        {
            try
            {
                LogManager.Instance.Write("In");
                // Drops any earlier handle first, so calling register twice does not leave an
                // older registration active.
                UnregisterDisplayStateNotification();
                _parameters = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                {
                    _parameters.Callback = new DEVICE_NOTIFY_CALLBACK_ROUTINE(DisplayStateCallback);
                    _parameters.Context = IntPtr.Zero;
                };

                // The handle written to _displayHandle is the one
                // UnregisterDisplayStateNotification later passes back.
                PowerSettingRegisterNotification(ref GUID_CONSOLE_DISPLAY_STATE,
                    DEVICE_NOTIFY_CALLBACK, ref _parameters, out _displayHandle);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : " + ex.Message);
            }
        }

        private static void UnregisterDisplayStateNotification()
        {
            try
            {
                LogManager.Instance.Write("In");
                if (_displayHandle != IntPtr.Zero)
                {
                    PowerSettingUnregisterNotification(_displayHandle);
                    // Resetting to zero makes a second unregister call do nothing.
                    _displayHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Display state callback. 
        /// </summary>
        private static uint DisplayStateCallback(IntPtr Context, uint Type, IntPtr Setting)
        {
            try
            {
                LogManager.Instance.Write("Type : " + Type.ToString("X"));
                // Example: a Data byte of 0 sets IsDisplayOn to false, while any nonzero value,
                // such as 1, sets it to true.
                if (Type == PBT_POWERSETTINGCHANGE)
                {
                    POWERBROADCAST_SETTING pwr_bc = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(Setting, typeof(POWERBROADCAST_SETTING));

                    LogManager.Instance.Write("Data : " + pwr_bc.Data);
                    if (pwr_bc.Data == 0)
                    {
                        IsDisplayOn = false;
                    }
                    else
                    {
                        IsDisplayOn = true;
                    }

                    // Sender is null because the event is static; handlers run synchronously on
                    // whichever thread the native callback arrives on.
                    _displayStateChanged?.Invoke(null, IsDisplayOn);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : " + ex.Message);
            }
            // Returns 0 in every case, including after an exception has been caught and logged.
            return 0;
        }

        #endregion
    }
}
