/*
 * Reads the current user's screen saver settings and polls whether a screen saver is running. The
 * Instance created on first access holds the watcher state. StartScreenSaverWatcher replaces any
 * earlier timer with one that ticks every second and compares IsRunningScreenSaver with the last
 * value seen. It raises ScreenSaverStatusChanged only on a change and stops itself after the given
 * number of ticks. The remaining methods are one-shot queries through SystemParametersInfo or the
 * registry.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;
using System.IO;
using System.Threading;

namespace Quavilor.SystemServices
{
    public class ScreenSaver
    {
        #region Constants

        /// <summary>
        /// Action codes passed as uAction; the GET codes are read through the ref overloads below.
        /// </summary>
        private const int SPI_GETSCREENSAVERACTIVE = 16;
        private const int SPI_SETSCREENSAVERACTIVE = 17;
        private const int SPI_GETSCREENSAVERTIMEOUT = 14;
        private const int SPI_SETSCREENSAVERTIMEOUT = 15;
        private const int SPI_GETSCREENSAVERRUNNING = 114;
        #endregion

        #region Variables

        /// <summary>
        /// The overloads differ only in the ref type, so the same function can fill either a BOOL
        /// or a DWORD out-parameter.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int flags);


        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int flags);

        global::System.Timers.Timer _screenSaverTimer;
        /// <summary>
        /// Holds the last state the watcher saw. It starts false and survives watcher restarts, so
        /// the first tick raises the event only if a screen saver is already running.
        /// </summary>
        private bool _isRunningScreenSaver;

        /// <summary>
        /// Counts the remaining one-second ticks before the watcher stops itself.
        /// </summary>
        int _timeOutSeconds;

        #endregion

        #region Event Handler

        public event EventHandler<ScreenSaverStatusChangedEventArgs> ScreenSaverStatusChanged;
        #endregion

        #region Properties

        static ScreenSaver _instance;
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

        #region Functions

        public string GetScreenSaverFileName()
        {
            string screenSaverName = string.Empty;
            try
            {
                // Reads the SCRNSAVE.EXE value under HKCU\Control Panel\Desktop and keeps only the
                // file name, so C:\Windows\System32\sample.scr becomes sample.scr. An unset value
                // or a failed read gives an empty string.
                string screenSaverFileFullName = RegistrySettings.GetCurrentUserString(@"Control Panel\Desktop", "SCRNSAVE.EXE");

                if (!string.IsNullOrEmpty(screenSaverFileFullName))
                {
                    screenSaverName = Path.GetFileName(screenSaverFileFullName);
                }

                LogManager.Instance.Write("Screen Saver Name : " + screenSaverName);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return screenSaverName;
        }


        /// <summary>
        /// timeOutSeconds is a count of one-second polls. A value of 5 polls five times (counter 4,
        /// 3, 2, 1, 0) and then stops, and zero or less still gets one poll.
        /// </summary>
        public void StartScreenSaverWatcher(int timeOutSeconds)
        {
            LogManager.Instance.Write("timeOutSeconds : " + timeOutSeconds);

            _timeOutSeconds = timeOutSeconds;

            // Stopping first replaces any earlier timer instead of leaving two running side by
            // side.
            StopScreenSaverWatcher();

            _screenSaverTimer = new global::System.Timers.Timer();
            _screenSaverTimer.Interval = 1000;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so
            // ScreenSaverStatusChanged subscribers are called off the caller's thread.
            _screenSaverTimer.Elapsed += (s, e) =>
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
                    // Stops and drops the timer from inside its own handler; a later call to
                    // StartScreenSaverWatcher builds a new one.
                    StopScreenSaverWatcher();
                }
            };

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
            int timeOutInSeconds = 0;

            // The return value is ignored, so a failed call leaves the result at 0.
            SystemParametersInfo(SPI_GETSCREENSAVERTIMEOUT, 0, ref timeOutInSeconds, 0);

            return timeOutInSeconds;
        }

        public bool IsScreenSaverActive()
        {
            bool isActive = false;

            // Reports whether a screen saver is enabled in settings, not whether one is showing
            // now. A failed call leaves false.
            SystemParametersInfo(SPI_GETSCREENSAVERACTIVE, 0, ref isActive, 0);

            LogManager.Instance.Write("Is Screen Saver Active : " + isActive);
            return isActive;
        }

        public bool IsRunningScreenSaver()
        {
            bool isRunningScreenSaver = false;
            try
            {
                // Asks whether a screen saver is showing right now. A failed call leaves false,
                // which the watcher reads as not running.
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref isRunningScreenSaver, 0);
                LogManager.Instance.Write("Is Screen Saver Running : " + isRunningScreenSaver);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return isRunningScreenSaver;
        }
        #endregion
    }

    /// <summary>
    /// Carries the new running state to ScreenSaverStatusChanged handlers. The value is set once,
    /// in the constructor.
    /// </summary>
    public class ScreenSaverStatusChangedEventArgs
    {
        public ScreenSaverStatusChangedEventArgs(bool isRunningScreenSaver)
        {
            IsRunningScreenSaver = isRunningScreenSaver;
        }

        public bool IsRunningScreenSaver { get; private set; }
    }
}
