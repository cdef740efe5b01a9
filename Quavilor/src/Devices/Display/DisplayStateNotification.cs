/*
 * Tracks whether the console display is on by subscribing to Windows power-setting notifications
 * through powrprof.dll. Adding the first handler to DisplayStateChanged registers a native
 * callback, and removing the last handler unregisters it; the registration handle is kept in a
 * static field. When Windows reports a power-setting change, the callback reads the first data
 * byte, updates IsDisplayOn and raises the event with the new state. All state is static, and
 * registering always drops any earlier handle first, so there is at most one registration per
 * process.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Devices.Display;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Devices.Display
{
    public class DisplayStateNotification
    {
        // https://msdn.microsoft.com/en-us/library/windows/desktop/hh448380(v=vs.85).aspx
        // https://msdn.microsoft.com/ja-jp/library/windows/desktop/aa372721(v=vs.85).aspx
        private const uint DEVICE_NOTIFY_CALLBACK = 2;
        private const uint PBT_POWERSETTINGCHANGE = 0x8013;
        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("{6fe69556-704a-47a0-8f24-c28d936fda47}");

        /// <summary>
        /// Zero means there is no active registration; UnregisterDisplayStateNotification checks it
        /// before calling into Windows and resets it afterwards.
        /// </summary>
        private static IntPtr _displayHandle = IntPtr.Zero;
        /// <summary>
        /// Kept in a static field so the callback delegate stays reachable while Windows holds a
        /// function pointer to it; a local variable would let the garbage collector reclaim the
        /// delegate.
        /// </summary>
        private static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _parameters;

        /// <summary>
        /// Assumed true until the first notification arrives.
        /// </summary>
        public static bool IsDisplayOn { get; private set; } = true;

        private static event EventHandler<bool> _displayStateChanged = null;
        public static event EventHandler<bool> DisplayStateChanged
        {
            //register display state notification
            add
            {
                // Only the first subscriber triggers native registration; later subscribers just
                // join the delegate chain.
                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    RegisterDisplayStateNotification();
                }
                _displayStateChanged += value;
            }

            //unregister display state notification
            remove
            {
                _displayStateChanged -= value;
                // Native unregistration happens only once the last handler has been removed.
                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    UnregisterDisplayStateNotification();
                }
            }
        }

        [DllImport("powrprof.dll")]
        private static extern uint PowerSettingRegisterNotification(ref Guid SettingGuid, uint Flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient, out IntPtr RegistrationHandle);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSettingUnregisterNotification(IntPtr RegistrationHandle);

        public delegate uint DEVICE_NOTIFY_CALLBACK_ROUTINE(IntPtr Context, uint Type, IntPtr Setting);

        //define callback action
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            /// <summary>
            /// Only the first payload byte is mapped; with Pack = 1 it sits at offset 20, after the
            /// 16-byte Guid and the 4-byte length.
            /// </summary>
            public byte Data;
        }

        //register display state notification
        private static void RegisterDisplayStateNotification()
        {
            try
            {
                LogManager.Instance.Write("In");
                // Drops any earlier handle first, so calling this again never leaves a second
                // native subscription behind.
                UnregisterDisplayStateNotification();
                _parameters = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                _parameters.Callback = DisplayStateCallback;
                _parameters.Context = IntPtr.Zero;
                // Flag value 2 names a callback routine, not a window handle, as the recipient.
                PowerSettingRegisterNotification(ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_CALLBACK, ref _parameters, out _displayHandle);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
        }

        //unregister display state notification
        private static void UnregisterDisplayStateNotification()
        {
            try
            {
                LogManager.Instance.Write("In");
                if (_displayHandle != IntPtr.Zero)
                {
                    PowerSettingUnregisterNotification(_displayHandle);
                    _displayHandle = IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
        }

        //display state change callback
        private static uint DisplayStateCallback(IntPtr Context, uint Type, IntPtr Setting)
        {
            try
            {
                LogManager.Instance.Write($"Type : {Type:X}");
                // Other notification types are ignored and leave IsDisplayOn unchanged.
                if (Type == PBT_POWERSETTINGCHANGE)
                {
                    var data = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(Setting, typeof(POWERBROADCAST_SETTING));
                    LogManager.Instance.Write($"Data : {data.Data.ToString()}");
                    // Zero means off; any other value, such as 2, sets IsDisplayOn to true.
                    if (data.Data == 0)
                    {
                        //display off
                        IsDisplayOn = false;
                    }
                    else
                    {
                        //display on
                        IsDisplayOn = true;
                    }
                    // Sender is null because all state here is static; handlers receive the new
                    // display state as the event argument.
                    _displayStateChanged?.Invoke(null, IsDisplayOn);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            // Returns 0 in every case, including after a logged exception.
            return 0;
        }
    }
}
