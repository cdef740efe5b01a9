/*
 * Reads Windows screen saver settings and state through SystemParametersInfo and the current
 * user's registry. It also offers a polling watcher: each StartScreenSaverWatcher call replaces
 * any earlier timer with one that checks once a second whether a screen saver is running. The
 * watcher raises ScreenSaverStatusChanged only when that state differs from the last one seen, and
 * it stops itself after the given number of ticks.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.SystemServices
{
    public class ScreenSaver
    {
        private const int SPI_GETSCREENSAVERACTIVE = 16;
        private const int SPI_SETSCREENSAVERACTIVE = 17;
        private const int SPI_GETSCREENSAVERTIMEOUT = 14;
        private const int SPI_SETSCREENSAVERTIMEOUT = 15;
        private const int SPI_GETSCREENSAVERRUNNING = 114;

        private Timer _screenSaverTimer;
        /// <summary>
        /// Holds the last state reported by the watcher. It starts false and is not reset between
        /// runs, so a new run raises the event only on a change from the previous run's final
        /// state.
        /// </summary>
        private bool _isRunningScreenSaver;
        /// <summary>
        /// Counts the ticks left before the watcher stops.
        /// </summary>
        private int _timeOutSeconds;

        public event EventHandler<ScreenSaverStatusChangedEventArgs> ScreenSaverStatusChanged;

        /// <summary>
        /// With ref bool, default marshaling passes a 4-byte Win32 BOOL for the query to fill.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int flags);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int flags);

        #region Singleton

        private static ScreenSaver _instance;
        public static ScreenSaver Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ScreenSaver();
                }
                return _instance;
            }
        }

        #endregion

        public string GetScreenSaverFileName()
        {
            string result = string.Empty;
            try
            {
                // The value is a path to the screen saver program, and only its file name is kept;
                // the result stays empty when the value is empty or reading throws.
                string screenSaverPath = RegistrySettings.GetCurrentUserString(@"Control Panel\Desktop", "SCRNSAVE.EXE");
                if (!string.IsNullOrEmpty(screenSaverPath))
                {
                    result = Path.GetFileName(screenSaverPath);
                }

                LogManager.Instance.Write("Screen Saver Name : " + result);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return result;
        }

        public void StartScreenSaverWatcher(int timeOutSeconds)
        {
            LogManager.Instance.Write("timeOutSeconds : " + timeOutSeconds);

            _timeOutSeconds = timeOutSeconds;

            // Stops and drops the timer from an earlier call, so it no longer ticks alongside the
            // new one.
            StopScreenSaverWatcher();

            _screenSaverTimer = new Timer();
            _screenSaverTimer.Interval = 1 * 1000; // 1sec
            // Runs on a thread-pool thread, so ScreenSaverStatusChanged handlers run there too.
            // With timeOutSeconds 3, the ticks leave the count at 2, 1 and 0, and the third tick
            // stops the watcher; a value of 0 or less still allows one tick.
            _screenSaverTimer.Elapsed += ((sender, e) =>
            {
                bool isRunningScreenSaver = IsRunningScreenSaver();
                if (_isRunningScreenSaver != isRunningScreenSaver)
                {
                    _isRunningScreenSaver = isRunningScreenSaver;
                    ScreenSaverStatusChanged?.Invoke(this, new ScreenSaverStatusChangedEventArgs(isRunningScreenSaver));
                }

                _timeOutSeconds--;
                if (_timeOutSeconds <= 0)
                {
                    StopScreenSaverWatcher();
                }
            });
            _screenSaverTimer.Start();
        }

        public void StopScreenSaverWatcher()
        {
            LogManager.Instance.Write("In");

            if (_screenSaverTimer != null)
            {
                _screenSaverTimer.Stop();
                _screenSaverTimer = null;
            }
        }

        public int GetScreenSaverTimeout()
        {
            int result = 0;
            // The timeout comes back in seconds; the call's return value is ignored, so a failed
            // query yields 0.
            SystemParametersInfo(SPI_GETSCREENSAVERTIMEOUT, 0, ref result, 0);
            return result;
        }

        public bool IsScreenSaverActive()
        {
            bool result = false;
            SystemParametersInfo(SPI_GETSCREENSAVERACTIVE, 0, ref result, 0);

            LogManager.Instance.Write("Is Screen Saver Active : " + result);

            return result;
        }

        // 화면보호기(스크린세이버)가 실행 중인지 확인
        public bool IsRunningScreenSaver()
        {
            bool result = false;
            try
            {
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref result, 0);

                LogManager.Instance.Write("Is Screen Saver Running : " + result);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return result;
        }
    }

    /// <summary>
    /// Carries the state seen on the tick that detected the change; the private setter keeps it
    /// fixed after construction.
    /// </summary>
    public class ScreenSaverStatusChangedEventArgs
    {
        public bool IsRunningScreenSaver { get; private set; }

        public ScreenSaverStatusChangedEventArgs(bool isRunningScreenSaver)
        {
            IsRunningScreenSaver = isRunningScreenSaver;
        }
    }
}
