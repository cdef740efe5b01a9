/*
 * Bridges a fingerprint unit reached through the Windows Biometric Framework to managed code in
 * two ways. Each public event relays a named, system-wide, manual-reset kernel event. The first
 * subscriber opens or creates that event and starts a background thread, which waits, resets and
 * raises the managed event. Removing the last subscriber clears the thread's loop flag, then sets
 * and disposes the handle. The public query and setter wrappers copy a struct into unmanaged
 * buffers and send a control code through SendIoControl, which opens a session, locks the chosen
 * unit, calls WinBioControlUnit and unlocks it; getters then read the receive buffer back.
 * IsFingerPrintAvailable and IsRegisteredDevice build yes/no answers on top of these calls.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.Credentials.Biometrics;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Quavilor.ValnoRia.Notification.Biometric
{
    class QuavilorPassService
    {
        /// <summary>
        /// Factor, pool and flag arguments passed unchanged to WinBioEnumBiometricUnits and
        /// WinBioOpenSession by SendIoControl and IsFingerPrintAvailable.
        /// </summary>
        internal const int WINBIO_TYPE_FINGERPRINT = 0x00000008;
        internal const int WINBIO_POOL_SYSTEM = 0x00000001;
        internal const int WINBIO_FLAG_DEFAULT = 0x00000000;
        internal const byte WINBIO_SUBTYPE_NO_INFORMATION = 0x00;
        /// <summary>
        /// Passed to CopySid as the destination length when the current user's SID is copied into
        /// the identity's Data field.
        /// </summary>
        internal const UInt32 SECURITY_MAX_SID_SIZE = 68;
        /// <summary>
        /// Access mask requested from OpenProcessToken so that GetTokenInformation can read the
        /// TokenUser class.
        /// </summary>
        internal const UInt32 TOKEN_READ = 0x00020008;
        /// <summary>
        /// Values written to WINBIO_IDENTITY.Type: the null type while no SID is known, and the SID
        /// type once CopySid has filled Data.
        /// </summary>
        internal const int WINBIO_ID_TYPE_SID = 0x00000003;
        internal const int WINBIO_ID_TYPE_NULL = 0x00000000;

        /// <summary>
        /// Every WinBio import below binds to this module name, so the framework's entry points
        /// resolve from a single DLL.
        /// </summary>
        internal const string WinBioDll = "WinBio.dll";
        /// <summary>
        /// The session handle is returned as a 32-bit integer here, and callers treat 0 as "no
        /// session" when deciding whether to close it.
        /// </summary>
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioOpenSession(Int32 factor, Int32 poolType, Int32 flags, IntPtr unitArray, Int32 unitCount, IntPtr databaseId, out Int32 sessionHandle);
        /// <summary>
        /// Returns an unmanaged array of unitCount WinBioUnitSchema entries, which the callers walk
        /// by marshaled size and release with WinBioFree.
        /// </summary>
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioEnumBiometricUnits(Int32 factor, out IntPtr unitSchemaArray, out Int32 unitCount);
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioLockUnit(Int32 sessionHandle, Int32 unitId);
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioUnlockUnit(Int32 sessionHandle, Int32 unitId);
        /// <summary>
        /// The vendor control entry point. The component selects engine or sensor, and controlCode
        /// is built by BIO_CTL_CODE. Send and receive buffers are raw unmanaged memory owned by the
        /// caller.
        /// </summary>
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioControlUnit(Int32 sessionHandle, Int32 unitId, Int32 component, Int32 controlCode, IntPtr sendBuffer, Int32 sendBufferSize, IntPtr receiveBuffer, Int32 receiveBufferSize, out Int32 receiveDataSize, out Int32 operationStatus);
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioCloseSession(Int32 sessionHandle);
        /// <summary>
        /// Lists the enrolled sub-factors for one identity on one unit; the count is what
        /// IsFingerPrintAvailable tests, and the array is freed with WinBioFree.
        /// </summary>
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioEnumEnrollments(Int32 sessionHandle, UInt32 UintId, IntPtr Identity, out IntPtr SubFactorArray, out UInt64 SubFactorCount);
        /// <summary>
        /// Releases memory allocated by the biometric framework. It is used for both the unit
        /// schema array and the sub-factor array.
        /// </summary>
        [DllImport(WinBioDll)]
        public static extern Int32 WinBioFree(IntPtr sessionHandle);

        /// <summary>
        /// The token, SID and memory calls below are used only by IsFingerPrintAvailable to build a
        /// SID identity for the process user.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);
        [DllImport("Kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        private static extern void RtlZeroMemory(IntPtr dst, Int32 length);
        [DllImport("kernel32.dll")]
        public static extern Int32 CloseHandle(IntPtr hObject);
        [DllImport("Advapi32.dll")]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, UInt32 TokenInformationLength, out UInt32 ReturnLength);
        [DllImport("Advapi32.dll")]
        private static extern bool CopySid(UInt32 nDestinationSidLength, Byte[] pDestinationSid, IntPtr pSourceSid);
        [DllImport("Advapi32.dll")]
        private static extern UInt32 GetLengthSid(IntPtr pSid);

        /// <summary>
        /// Loop conditions for the five monitor threads. Each Stop method sets its flag to false
        /// before waking the thread, so the thread's while test ends the loop.
        /// </summary>
        private static bool _isWaitingEnrollment = true;
        private static bool _isWatingUninstall = true;
        private static bool _isWatingVerifyStarted = true;
        private static bool _isWaitingIdentifyCompletion = true;
        private static bool _isWaitingEnrollCompletion = true;
        /// <summary>
        /// Thread objects are kept in statics so the Start methods can check IsAlive instead of
        /// starting a second thread for the same event.
        /// </summary>
        private static Thread _enrollmentThread;
        private static Thread _uninstallThread;
        private static Thread _verifyThread;
        private static Thread _identifyCompletionThread;
        private static Thread _enrollCompletionThread;


        /// <summary>
        /// Each event below follows the same four-part pattern: a shared wait handle, a lock
        /// object, a private multicast delegate and a public event with custom accessors.
        /// </summary>
        private static EventWaitHandle _enrolledEventWaitHandle = null;
        private static readonly object _enrolledEventLock = new object();
        private static event EventHandler _fingerprintEnrolled = null;
        /// <summary>
        /// The first add starts the monitor thread and the removal of the last handler stops it.
        /// Both accessors hold the same lock, so the emptiness check and the delegate change are
        /// not interleaved with another add or remove.
        /// </summary>
        public static event EventHandler FingerprintEnrolled
        {
            add
            {
                lock (_enrolledEventLock)
                {
                    // The start runs before the handler is attached. A signal that arrives in
                    // between is raised to the current delegate list.
                    if (_fingerprintEnrolled == null || _fingerprintEnrolled?.GetInvocationList().Length == 0)
                    {
                        StartFingerprintEnrolledEvent();
                    }
                    _fingerprintEnrolled += value;
                }
            }
            remove
            {
                lock (_enrolledEventLock)
                {
                    // The handler is removed first so that removing the last one leaves the
                    // delegate null and triggers the stop.
                    _fingerprintEnrolled -= value;
                    if (_fingerprintEnrolled == null || _fingerprintEnrolled?.GetInvocationList().Length == 0)
                    {
                        StopFingerprintEnrolledEvent();
                    }
                }
            }
        }

        private static EventWaitHandle _uninstalledEventWaitHandle = null;
        private static readonly object _uninstalledEventLock = new object();
        private static event EventHandler _driverUninstalled = null;
        /// <summary>
        /// Follows the same first-add start and last-remove stop rule as FingerprintEnrolled, but
        /// for the uninstall event name.
        /// </summary>
        public static event EventHandler DriverUninstalled
        {
            add
            {
                lock (_uninstalledEventLock)
                {
                    if (_driverUninstalled == null || _driverUninstalled?.GetInvocationList().Length == 0)
                    {
                        StartDriverUninstalledEvent();
                    }
                    _driverUninstalled += value;
                }
            }
            remove
            {
                lock (_uninstalledEventLock)
                {
                    _driverUninstalled -= value;
                    if (_driverUninstalled == null || _driverUninstalled?.GetInvocationList().Length == 0)
                    {
                        StopDriverUninstalled();
                    }
                }
            }
        }

        private static EventWaitHandle _verifyStartedEventWaitHandle = null;
        private static readonly object _verifyStartedEventLock = new object();
        private static event EventHandler _verifyStarted = null;
        /// <summary>
        /// Relays the verify-started named event. The monitor thread runs only while at least one
        /// handler is attached.
        /// </summary>
        public static event EventHandler VerifyStarted
        {
            add
            {
                lock (_verifyStartedEventLock)
                {
                    if (_verifyStarted == null || _verifyStarted?.GetInvocationList().Length == 0)
                    {
                        StartVerifyStartedEvent();
                    }
                    _verifyStarted += value;
                }
            }
            remove
            {
                lock (_verifyStartedEventLock)
                {
                    _verifyStarted -= value;
                    if (_verifyStarted == null || _verifyStarted?.GetInvocationList().Length == 0)
                    {
                        StopDriverVerifyStarted();
                    }
                }
            }
        }

        private static EventWaitHandle _identifyCompletedEventWaitHandle = null;
        private static readonly object _identifyCompletedEventLock = new object();
        private static event EventHandler _identifyCompleted = null;
        /// <summary>
        /// Same subscription rule as the other events. The log lines bracket the whole accessor,
        /// including the lock wait.
        /// </summary>
        public static event EventHandler IdentifyCompleted
        {
            add
            {
                LogManager.Instance.Write("Add In", "IdentifyCompleted");
                lock (_identifyCompletedEventLock)
                {
                    if (_identifyCompleted == null || _identifyCompleted?.GetInvocationList().Length == 0)
                    {
                        StartFingerprintIdentifyCompletedEvent();
                    }
                    _identifyCompleted += value;
                }
                LogManager.Instance.Write("Add Out", "IdentifyCompleted");
            }
            remove
            {
                LogManager.Instance.Write("Remove In", "IdentifyCompleted");
                lock (_identifyCompletedEventLock)
                {
                    _identifyCompleted -= value;
                    if (_identifyCompleted == null || _identifyCompleted?.GetInvocationList().Length == 0)
                    {
                        StopFingerprintIdentifyCompletedEvent();
                    }
                }
                LogManager.Instance.Write("Remove Out", "IdentifyCompleted");
            }
        }

        private static EventWaitHandle _enrollCompletedEventWaitHandle = null;
        private static readonly object _enrollCompletedEventLock = new object();
        private static event EventHandler _enrollCompleted = null;
        /// <summary>
        /// Relays the enroll-completed named event. Starting and stopping the thread is tied to the
        /// handler count, as for the other events.
        /// </summary>
        public static event EventHandler EnrollCompleted
        {
            add
            {
                LogManager.Instance.Write("Add In", "EnrollCompleted");
                lock (_enrollCompletedEventLock)
                {
                    if (_enrollCompleted == null || _enrollCompleted?.GetInvocationList().Length == 0)
                    {
                        StartFingerprintEnrollCompletedEvent();
                    }
                    _enrollCompleted += value;
                }
                LogManager.Instance.Write("Add Out", "EnrollCompleted");
            }
            remove
            {
                LogManager.Instance.Write("Remove In", "EnrollCompleted");
                lock (_enrollCompletedEventLock)
                {
                    _enrollCompleted -= value;
                    if (_enrollCompleted == null || _enrollCompleted?.GetInvocationList().Length == 0)
                    {
                        StopFingerprintEnrollCompletedEvent();
                    }
                }
                LogManager.Instance.Write("Remove Out", "EnrollCompleted");
            }
        }

        /// <summary>
        /// Device type placed in bits 16 and up of every control code built by BIO_CTL_CODE.
        /// </summary>
        internal const int FILE_DEVICE_BIOMETRIC = 0x44;

        /// <summary>
        /// Function numbers only; they must go through BIO_CTL_CODE before being sent. Session
        /// status and selected device go to the sensor component, and the getters go to the engine
        /// component.
        /// </summary>
        internal const int IOCTL_BIOMETRIC_SEC_SET_SESSION_STATUS = 2054;                 // 0x806, METHOD_BUFFERED, FILE_ANY_ACCESS
        internal const int IOCTL_BIOMETRIC_SEC_GET_IDENTITY_STATUS = 2056;                // 0x808, METHOD_BUFFERED, FILE_ANY_ACCESS
        internal const int IOCTL_BIOMETRIC_SEC_GET_ENROLLMENT_STATUS = 2064;              // 0x810, METHOD_BUFFERED, FILE_ANY_ACCESS
        internal const int IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICES = 2065;               // 0x811, METHOD_BUFFERED, FILE_ANY_ACCESS
        internal const int IOCTL_BIOMETRIC_SEC_SET_SELECTED_DEVICE = 2066;                // 0x812, METHOD_BUFFERED, FILE_ANY_ACCESS
        internal const int IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICE_LIST = 2067;           // 0x813, METHOD_BUFFERED, FILE_ANY_ACCESS

        /// <summary>
        /// The Global\ prefix places these names in the global kernel namespace. A process in
        /// another session can therefore open and signal the same object.
        /// </summary>
        internal const string QuavilorPassEnrollEventName = @"Global\ValnoRiaFingerprintEnrolled";
        internal const string QuavilorPassUninstalledEventName = @"Global\ValnoRiaDriverUninstalled";
        internal const string QuavilorPassVerifyEventName = @"Global\ValnoRiaFingerprintVerifyStarted";

        internal const string QuavilorPassIdentifyCompleteEventName = @"Global\ValnoRiaFingerprintIdentifyCompleted";
        internal const string QuavilorPassEnrollCompleteEventName = @"Global\ValnoRiaFingerprintEnrollCompleted";

        /// <summary>
        /// Packs the fields in the standard Windows control-code layout: device type &lt;&lt; 16,
        /// access 0 &lt;&lt; 14, function &lt;&lt; 2, method 0. Example: function 2056 (0x808)
        /// gives 0x440000 | 0x2020 = 0x442020.
        /// </summary>
        private static Int32 BIO_CTL_CODE(Int32 function)
        {
            return (FILE_DEVICE_BIOMETRIC << 16) | ((0) << 14) | (function << 2) | 0;
        }

        /// <summary>
        /// Opens the named event with full control if it exists. Otherwise it creates it as
        /// manual-reset and initially unsignaled, with an ACL granting Authenticated Users full
        /// control so other accounts can open it. Exceptions propagate to the Start method's catch.
        /// </summary>
        public static EventWaitHandle CreateSharedEvent(string signalName)
        {
            EventWaitHandle eventWaitHandle = null;
            if (!EventWaitHandle.TryOpenExisting(signalName, EventWaitHandleRights.FullControl, out eventWaitHandle))
            {
                LogManager.Instance.Write("Create New Event");
                EventWaitHandleSecurity waitHandleSecurity = new EventWaitHandleSecurity();
                EventWaitHandleAccessRule accessRule = null;
                accessRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                            EventWaitHandleRights.FullControl,
                                                            AccessControlType.Allow);
                                                            
                waitHandleSecurity.AddAccessRule(accessRule);
                bool flag;
                eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, signalName, out flag, waitHandleSecurity);
            }
            // Reset also runs on an existing event, so a signal raised before this subscription is
            // discarded rather than delivered at once.
            eventWaitHandle.Reset();
            return eventWaitHandle;
        }

        /// <summary>
        /// Runs under _enrolledEventLock from the add accessor. It stores the handle in the static
        /// field that the monitor loop reads on each pass.
        /// </summary>
        private static void StartFingerprintEnrolledEvent()
        {
            LogManager.Instance.Write();
            try
            {
                _enrolledEventWaitHandle = CreateSharedEvent(QuavilorPassEnrollEventName);
                // A new thread object is created whenever none is alive, and the loop flag is set
                // again. A later subscription replaces the handle that the loop reads.
                _isWaitingEnrollment = true;
                // A finished Thread object cannot be started again, so a new one is built whenever
                // the stored thread is null or no longer alive.
                if (_enrollmentThread == null || !_enrollmentThread.IsAlive)
                {
                    _enrollmentThread = new Thread(MonitorEnrollmentThread);
                    _enrollmentThread.IsBackground = true;
                }
                if (!_enrollmentThread.IsAlive)
                {
                    _enrollmentThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before Set. The thread then wakes, finds the handle null or
        /// disposed, and leaves its loop instead of waiting again.
        /// </summary>
        private static void StopFingerprintEnrolledEvent()
        {
            LogManager.Instance.Write();
            _isWaitingEnrollment = false;
            if (_enrolledEventWaitHandle != null)
            {
                _enrolledEventWaitHandle.Set();
                _enrolledEventWaitHandle.Dispose();
                _enrolledEventWaitHandle = null;
            }
        }
        /// <summary>
        /// Manual-reset handles stay signaled until reset, so the Reset after WaitOne keeps the
        /// next WaitOne from returning at once. The ?. calls skip a handle that Stop has already
        /// nulled.
        /// </summary>
        private static void MonitorEnrollmentThread()
        {
            try
            {
                while (_isWaitingEnrollment)
                {
                    _enrolledEventWaitHandle?.WaitOne();
                    _enrolledEventWaitHandle?.Reset();
                    OnFingerprintEnrolled();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the monitor thread with null sender and arguments. Handlers that touch UI must
        /// switch threads themselves.
        /// </summary>
        private static void OnFingerprintEnrolled()
        {
            if (_fingerprintEnrolled != null)
            {
                _fingerprintEnrolled(null, null);
            }
        }

        /// <summary>
        /// Like the enrolled case, but a thread object is created only when none has been stored.
        /// Later calls start the stored thread when it is not alive.
        /// </summary>
        private static void StartDriverUninstalledEvent()
        {
            LogManager.Instance.Write();
            try
            {
                _uninstalledEventWaitHandle = CreateSharedEvent(QuavilorPassUninstalledEventName);
                if (_uninstallThread == null)
                {
                    _uninstallThread = new Thread(MonitorUninstallThread);
                    _uninstallThread.IsBackground = true;
                }
                if (!_uninstallThread.IsAlive)
                {
                    _uninstallThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the uninstall loop flag, then wakes and releases the handle under the caller's
        /// lock.
        /// </summary>
        private static void StopDriverUninstalled()
        {
            LogManager.Instance.Write();
            _isWatingUninstall = false;
            if (_uninstalledEventWaitHandle != null)
            {
                _uninstalledEventWaitHandle.Set();
                _uninstalledEventWaitHandle.Dispose();
                _uninstalledEventWaitHandle = null;
            }
        }

        /// <summary>
        /// Waits on the uninstall event, resets it and raises DriverUninstalled, repeating until
        /// the flag is cleared. Any exception ends the thread after it is logged.
        /// </summary>
        private static void MonitorUninstallThread()
        {
            try
            {
                while (_isWatingUninstall)
                {
                    _uninstalledEventWaitHandle?.WaitOne();
                    _uninstalledEventWaitHandle?.Reset();
                    OnDriverUninstalled();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        private static void OnDriverUninstalled()
        {
            if (_driverUninstalled != null)
            {
                _driverUninstalled(null, null);
            }
        }

        /// <summary>
        /// Opens the verify-started event and starts its monitor thread. Failures are logged with
        /// the method name and do not reach the subscriber.
        /// </summary>
        private static void StartVerifyStartedEvent()
        {
            LogManager.Instance.Write();
            try
            {
                _verifyStartedEventWaitHandle = CreateSharedEvent(QuavilorPassVerifyEventName);
                if (_verifyThread == null)
                {
                    _verifyThread = new Thread(MonitorVerifyThread);
                    _verifyThread.IsBackground = true;
                }
                if (!_verifyThread.IsAlive)
                {
                    _verifyThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("QuavilorPassService StartVerifyStartedEvent Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the verify loop flag before signaling, so the woken thread exits instead of
        /// waiting again.
        /// </summary>
        private static void StopDriverVerifyStarted()
        {
            LogManager.Instance.Write();
            _isWatingVerifyStarted = false;
            if (_verifyStartedEventWaitHandle != null)
            {
                _verifyStartedEventWaitHandle.Set();
                _verifyStartedEventWaitHandle.Dispose();
                _verifyStartedEventWaitHandle = null;
            }
        }

        /// <summary>
        /// Wait, reset, raise loop for VerifyStarted. The reset must come before the raise so that
        /// a new signal during the handlers is not lost.
        /// </summary>
        private static void MonitorVerifyThread()
        {
            try
            {
                while (_isWatingVerifyStarted)
                {
                    _verifyStartedEventWaitHandle?.WaitOne();
                    _verifyStartedEventWaitHandle?.Reset();
                    OnVerifyStarted();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        private static void OnVerifyStarted()
        {
            if (_verifyStarted != null)
            {
                _verifyStarted(null, null);
            }
        }

        /// <summary>
        /// Opens the identify-completed event and runs the same thread start as the other events,
        /// with In/Out log markers.
        /// </summary>
        private static void StartFingerprintIdentifyCompletedEvent()
        {
            LogManager.Instance.Write("In");

            try
            {
                _identifyCompletedEventWaitHandle = CreateSharedEvent(QuavilorPassIdentifyCompleteEventName);
                if (_identifyCompletionThread == null)
                {
                    _identifyCompletionThread = new Thread(MonitorBiometricIdentifyThread);
                    _identifyCompletionThread.IsBackground = true;
                }
                if (!_identifyCompletionThread.IsAlive)
                {
                    _identifyCompletionThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception Occured. Message : " + ex.Message);
            }

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Stops the identify monitor: clears the flag, wakes the thread with Set, then disposes
        /// and nulls the handle.
        /// </summary>
        private static void StopFingerprintIdentifyCompletedEvent()
        {
            LogManager.Instance.Write("In");
            _isWaitingIdentifyCompletion = false;
            if (_identifyCompletedEventWaitHandle != null)
            {
                _identifyCompletedEventWaitHandle.Set();
                _identifyCompletedEventWaitHandle.Dispose();
                _identifyCompletedEventWaitHandle = null;
            }
            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// The Out line is logged when the loop ends, either normally or through the catch.
        /// </summary>
        private static void MonitorBiometricIdentifyThread()
        {
            LogManager.Instance.Write("In");

            try
            {
                while (_isWaitingIdentifyCompletion)
                {
                    _identifyCompletedEventWaitHandle?.WaitOne();
                    _identifyCompletedEventWaitHandle?.Reset();
                    OnBiometricIdentifyCompleted();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception Occured. Message : " + ex.Message);
            }

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Raises IdentifyCompleted on the monitor thread with null sender and arguments.
        /// </summary>
        private static void OnBiometricIdentifyCompleted()
        {
            LogManager.Instance.Write("In");
            if (_identifyCompleted != null)
            {
                _identifyCompleted(null, null);
            }
            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Opens the enroll-completed event and starts its monitor thread once. Any exception is
        /// logged and the subscription still goes ahead.
        /// </summary>
        private static void StartFingerprintEnrollCompletedEvent()
        {
            LogManager.Instance.Write("In");

            try
            {
                _enrollCompletedEventWaitHandle = CreateSharedEvent(QuavilorPassEnrollCompleteEventName);
                if (_enrollCompletionThread == null)
                {
                    _enrollCompletionThread = new Thread(MonitorBiometricEnrollThread);
                    _enrollCompletionThread.IsBackground = true;
                }
                if (!_enrollCompletionThread.IsAlive)
                {
                    _enrollCompletionThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception Occured. Message : " + ex.Message);
            }

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Clears the enroll-completion flag first, then signals and releases the handle so the
        /// waiting thread can finish.
        /// </summary>
        private static void StopFingerprintEnrollCompletedEvent()
        {
            LogManager.Instance.Write("In");
            _isWaitingEnrollCompletion = false;
            if (_enrollCompletedEventWaitHandle != null)
            {
                _enrollCompletedEventWaitHandle.Set();
                _enrollCompletedEventWaitHandle.Dispose();
                _enrollCompletedEventWaitHandle = null;
            }
            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Loops on the enroll-completed event until its flag is cleared, raising EnrollCompleted
        /// once per signal seen.
        /// </summary>
        private static void MonitorBiometricEnrollThread()
        {
            LogManager.Instance.Write("In");

            try
            {
                while (_isWaitingEnrollCompletion)
                {
                    _enrollCompletedEventWaitHandle?.WaitOne();
                    _enrollCompletedEventWaitHandle?.Reset();
                    OnBiometricEnrollCompleted();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception Occured. Message : " + ex.Message);
            }

            LogManager.Instance.Write("Out");
        }

        /// <summary>
        /// Invokes the enroll-completed handlers with null sender and arguments on the monitor
        /// thread.
        /// </summary>
        private static void OnBiometricEnrollCompleted()
        {
            LogManager.Instance.Write("In");
            if (_enrollCompleted != null)
            {
                _enrollCompleted(null, null);
            }
            LogManager.Instance.Write("Out");
        }


        /// <summary>
        /// Retrieve the current status for the current enrolled user for this product.
        /// </summary>
        /// <param name="identityStatus">Out params on current enrolled user</param>
        public static Int32 GetIdentityStatus(ref IDENTITY_STATUS_INFO identityStatus)
        {
            // -1 is returned only if an exception occurs before SendIoControl sets a status.
            // Otherwise the caller gets the WinBio status.
            int returnStatus = -1;

            try
            {
                // Both buffers use the marshaled size of IDENTITY_STATUS_INFO, and that size is
                // also passed as the send and receive lengths.
                int bufferLength = Marshal.SizeOf<IDENTITY_STATUS_INFO>(identityStatus);

                IntPtr outBuffer = Marshal.AllocHGlobal(bufferLength);
                IntPtr pcIdentityInfo = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;
                // The caller's struct is copied into the receive buffer. Whatever the engine
                // writes there is read back, and fields it leaves alone return as passed in.
                Marshal.StructureToPtr(identityStatus, pcIdentityInfo, false);
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_ENGINE, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_GET_IDENTITY_STATUS), outBuffer, bufferLength, pcIdentityInfo, bufferLength, out receiveDataSize);
                // The second attempt's status replaces the first, so two failures in a row return
                // the second status.
                if (returnStatus == -2147416386)
                {
                    // retry once on this error
                    returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_ENGINE, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_GET_IDENTITY_STATUS), outBuffer, bufferLength, pcIdentityInfo, bufferLength, out receiveDataSize);
                }
                // Runs even when the control call failed, so identityStatus then holds the values
                // copied in at the start.
                identityStatus = (IDENTITY_STATUS_INFO)Marshal.PtrToStructure(pcIdentityInfo, typeof(IDENTITY_STATUS_INFO));

                if (outBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outBuffer);
                }
                if (pcIdentityInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcIdentityInfo);
                }

            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }
            return returnStatus;
        }


        /// <summary>
        /// Set the WBFPdriver session status (Public API Wrapper SetSessionStatus)
        /// </summary>
        /// <param name="sessionId">Current login user session id</param>
        /// <param name="reason">Indicate why this session status is changed</param>
        public static Int32 SetSessionStatus(Int32 sessionId, Int32 reason)
        {
            // The session id and reason form the send buffer for the sensor component. The receive
            // buffer is only a same-sized scratch area that is freed unread.
            Int32 returnStatus = -1;

            try
            {
                SESSION_STATUS_INFO sessionStatusInfo;

                sessionStatusInfo.SessionId = sessionId;
                sessionStatusInfo.SessionChangeReason = reason;

                Int32 bufferLength = Marshal.SizeOf<SESSION_STATUS_INFO>(sessionStatusInfo);

                IntPtr pcSessionInfo = Marshal.AllocHGlobal(bufferLength);
                IntPtr pcReceiveBuffer = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;

                Marshal.StructureToPtr(sessionStatusInfo, pcSessionInfo, false);
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_SENSOR, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_SET_SESSION_STATUS), pcSessionInfo, bufferLength, pcReceiveBuffer, bufferLength, out receiveDataSize);
                if (pcSessionInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcSessionInfo);
                }
                if (pcReceiveBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcReceiveBuffer);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }
            return returnStatus;
        }


        /// <summary>
        /// Retrieve the current enrollment status. (Public API Wrapper GetEnrollmentStatus)
        /// </summary>
        /// <param name="enrollmentStatusInfo">Out param of enrollment status</param>
        public static Int32 GetEnrollmentStatus(out ENROLLMENT_STATUS_INFO enrollmentStatusInfo)
        {
            Int32 returnStatus = -1;
            // Status is preset to Unknown before the struct is copied into the receive buffer. If
            // the engine writes nothing, the caller reads back Unknown.
            enrollmentStatusInfo.Status = EnrollmentStatus.Unknown;

            try
            {
                int bufferLength = Marshal.SizeOf<ENROLLMENT_STATUS_INFO>(enrollmentStatusInfo);

                IntPtr pcOutBuffer = Marshal.AllocHGlobal(bufferLength);
                IntPtr pcEnrollmentInfo = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;
                Marshal.StructureToPtr(enrollmentStatusInfo, pcEnrollmentInfo, false);
                // The engine is addressed with an unwritten send buffer. The result is taken only
                // from the receive buffer pcEnrollmentInfo.
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_ENGINE, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_GET_ENROLLMENT_STATUS), pcOutBuffer, bufferLength, pcEnrollmentInfo, bufferLength, out receiveDataSize);
                enrollmentStatusInfo = (ENROLLMENT_STATUS_INFO)Marshal.PtrToStructure(pcEnrollmentInfo, typeof(ENROLLMENT_STATUS_INFO));
                
                if (pcOutBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcOutBuffer);
                }
                if (pcEnrollmentInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcEnrollmentInfo);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }
            return returnStatus;
        }

        /// <summary>
        /// Retrieve paired device information (Public API Wrapper GetEnrolledDevices)
        /// </summary>
        /// <param name="bluetoothAddresses">Out param of bluetoothAddresses array</param>
        public static Int32 GetEnrolledDevices(ref List<UInt64> bluetoothAddresses)
        {
            Int32 returnStatus = -1;

            try
            {
                // Count starts at 0 and the 50-slot array is supplied before StructureToPtr. If
                // the buffer comes back unchanged, the loop adds no addresses.
                ENROLLED_DEVICE_INFO enrolledDeviceInfo;
                enrolledDeviceInfo.Count = 0;
                enrolledDeviceInfo.BluetoothAddresses = new UInt64[50];

                int bufferLength = Marshal.SizeOf<ENROLLED_DEVICE_INFO>(enrolledDeviceInfo);

                IntPtr pcOutBuffer = Marshal.AllocHGlobal(bufferLength);
                IntPtr pcEnrolledDeviceInfo = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;
                Marshal.StructureToPtr(enrolledDeviceInfo, pcEnrolledDeviceInfo, false);
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_ENGINE, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICES), pcOutBuffer, bufferLength, pcEnrolledDeviceInfo, bufferLength, out receiveDataSize);

                enrolledDeviceInfo = (ENROLLED_DEVICE_INFO)Marshal.PtrToStructure(pcEnrolledDeviceInfo, typeof(ENROLLED_DEVICE_INFO));

                // Only the first Count entries are read. They are appended to the caller's list
                // without clearing it, so repeated calls accumulate entries.
                for (int index = 0; index < enrolledDeviceInfo.Count; ++index)
                {
                    bluetoothAddresses.Add(enrolledDeviceInfo.BluetoothAddresses[index]);
                }
                if (pcOutBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcOutBuffer);
                }
                if (pcEnrolledDeviceInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcEnrolledDeviceInfo);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }
            return returnStatus;
        }

        /// <summary>
        /// Retrieve mobile device information (Public API Wrapper GetEnrolledDeviceList)
        /// </summary>
        /// <param name="devices">Out param of paired bluetoothAddresses array</param>
        /// <param name="currentDevice">Out param of current bluetoothAddess</param>
        public static Int32 GetEnrolledDeviceList(ref List<UInt64> devices, ref UInt64 currentDevice)
        {
            Int32 returnStatus = -1;

            try
            {
                // The engine fills a count plus up to 50 items, each with an address and a
                // current-user flag.
                ENROLLED_DEVICE_LIST enrolledDeviceInfo;
                enrolledDeviceInfo.Count = 0;
                enrolledDeviceInfo.DeviceInfo = new ENROLLED_DEVICE_ITEM[50];

                int bufferLength = Marshal.SizeOf<ENROLLED_DEVICE_LIST>(enrolledDeviceInfo);

                IntPtr pcOutBuffer = Marshal.AllocHGlobal(bufferLength);
                IntPtr pcEnrolledDeviceInfo = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;
                Marshal.StructureToPtr(enrolledDeviceInfo, pcEnrolledDeviceInfo, false);
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_ENGINE, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_GET_ENROLLED_DEVICE_LIST), pcOutBuffer, bufferLength, pcEnrolledDeviceInfo, bufferLength, out receiveDataSize);

                enrolledDeviceInfo = (ENROLLED_DEVICE_LIST)Marshal.PtrToStructure(pcEnrolledDeviceInfo, typeof(ENROLLED_DEVICE_LIST));

                // Every address goes into devices. currentDevice is overwritten by each flagged
                // item, so the last flagged one wins, and it stays untouched if none is flagged.
                for (int index = 0; index < enrolledDeviceInfo.Count; ++index)
                {
                    UInt64 device = enrolledDeviceInfo.DeviceInfo[index].BluetoothAddress;
                    devices.Add(device);
                    if (enrolledDeviceInfo.DeviceInfo[index].IsCurrentUser)
                    {
                        currentDevice = device;
                    }
                }
                if (pcOutBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcOutBuffer);
                }
                if (pcEnrolledDeviceInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pcEnrolledDeviceInfo);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }

            return returnStatus;
        }

        /// <summary>
        /// Set selected bluetooth address for Fingerprint Driver (Public API Wrapper SetSelectedDevice)
        /// </summary>
        /// <param name="bluetoothAddress">Bluetooth address of the selected device</param>
        public static Int32 SetSelectedDevice(UInt64 bluetoothAddress)
        {
            Int32 returnStatus = -1;

            try
            {
                SELECTED_DEVICE_INFO selectedDeviceInfo;

                // Only the address is marshaled into the send buffer for the sensor component;
                // nothing is read from the receive buffer.
                selectedDeviceInfo.BluetoothAddress = bluetoothAddress;

                int bufferLength = Marshal.SizeOf(selectedDeviceInfo);

                IntPtr outBuffer = Marshal.AllocHGlobal(bufferLength);
                IntPtr selectedDeviceBuffer = Marshal.AllocHGlobal(bufferLength);

                int receiveDataSize = 0;
                Marshal.StructureToPtr(selectedDeviceInfo, selectedDeviceBuffer, false);
                returnStatus = SendIoControl(ComponentType.WINBIO_COMPONENT_SENSOR, BIO_CTL_CODE(IOCTL_BIOMETRIC_SEC_SET_SELECTED_DEVICE), selectedDeviceBuffer, bufferLength, outBuffer, bufferLength, out receiveDataSize);

                if (outBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outBuffer);
                }
                if (selectedDeviceBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(selectedDeviceBuffer);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
            }
            return returnStatus;
        }

        /// <summary>
        /// Central path for every control call. Enumerate fingerprint units, pick one by model
        /// string, open a system-pool session, then lock, control and unlock. The schema array and
        /// session are released afterwards.
        /// </summary>
        private static Int32 SendIoControl(ComponentType componentType, Int32 controlCode, IntPtr sendBuffer, Int32 sendBufferSize, IntPtr receiveBuffer, Int32 receiveBufferSize, out Int32 receiveDataSize)
        {
            Int32 returnStatus = 0;
            receiveDataSize = 0;
            try
            {
                IntPtr unitSchemaArray = IntPtr.Zero;
                Int32 unitCount = 0;

                returnStatus = QuavilorPassService.WinBioEnumBiometricUnits(QuavilorPassService.WINBIO_TYPE_FINGERPRINT, out unitSchemaArray, out unitCount);

                // An enumeration failure is returned at once, before any session is opened.
                if (returnStatus != (int)Consts.WinBio.WINBIO_E_OK)
                {
                    return returnStatus;
                }

                // UnitId stays 0 when no unit's model matches, and the control calls are then
                // issued against unit 0.
                WinBioUnitSchema unitSchema = new WinBioUnitSchema();
                unitSchema.UnitId = 0;

                IntPtr tempUnitSchemaArray = unitSchemaArray;

                for (int index = 0; index < unitCount; ++index)
                {
                    var tempSchema = (WinBioUnitSchema)Marshal.PtrToStructure(tempUnitSchemaArray, typeof(WinBioUnitSchema));
                    // Each matching unit overwrites the previous choice, so with several matches
                    // the last one in the array is used.
                    if (tempSchema.Model.Contains("Clavis PC"))
                    {
                        unitSchema = tempSchema;
                    }
                    // Advances by the marshaled struct size, because the framework returns the
                    // schemas as one contiguous array.
                    tempUnitSchemaArray = IntPtr.Add(tempUnitSchemaArray, Marshal.SizeOf(typeof(WinBioUnitSchema)));
                }

                Int32 sessionHandle = 0;
                // No unit list is passed, so the session covers the system pool. The lock that
                // follows narrows the work to the chosen unit.
                returnStatus = QuavilorPassService.WinBioOpenSession(QuavilorPassService.WINBIO_TYPE_FINGERPRINT, QuavilorPassService.WINBIO_POOL_SYSTEM, QuavilorPassService.WINBIO_FLAG_DEFAULT, IntPtr.Zero, 0, IntPtr.Zero, out sessionHandle);
                if (returnStatus == (int)Consts.WinBio.WINBIO_E_OK)
                {
                    // The unit is locked around the control call and unlocked straight after. The
                    // status returned to callers is the control failure if any, otherwise the one
                    // from WinBioUnlockUnit, and operationStatus is not passed back.
                    returnStatus = QuavilorPassService.WinBioLockUnit(sessionHandle, unitSchema.UnitId);
                    if (returnStatus == (int)Consts.WinBio.WINBIO_E_OK)
                    {
                        Int32 operationStatus = 0;
                        returnStatus = QuavilorPassService.WinBioControlUnit(
                            sessionHandle,
                            unitSchema.UnitId,
                            (Int32)componentType,
                            controlCode,
                            sendBuffer, sendBufferSize, receiveBuffer, receiveBufferSize, out receiveDataSize, out operationStatus);

                        Int32 unlockStatus = QuavilorPassService.WinBioUnlockUnit(sessionHandle, unitSchema.UnitId);
                        if (returnStatus == (int)Consts.WinBio.WINBIO_E_OK)
                        {
                            returnStatus = unlockStatus;
                        }
                    }
                }

                // Release happens after the lock/control/unlock sequence; a zero handle means the
                // session never opened.
                if (unitSchemaArray != IntPtr.Zero)
                {
                    QuavilorPassService.WinBioFree(unitSchemaArray);
                }
                if (sessionHandle != 0)
                {
                    QuavilorPassService.WinBioCloseSession(sessionHandle);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception = " + ex.Message);
            }
            // Example: open OK, lock OK, control fails → the control status is returned. If
            // control succeeds, the unlock status is returned.
            return returnStatus;
        }

        /// <summary>
        /// Returns true only when the process user's SID has at least one enrollment on the unit
        /// selected by the model-string match. Any failed step leaves the result false.
        /// </summary>
        public static Boolean IsFingerPrintAvailable()
        {
            Boolean returnValue = false;
            WINBIO_IDENTITY pIdentity = new WINBIO_IDENTITY();
            Int32 outHandle = 0;
            IntPtr hOperation = IntPtr.Zero;
            UInt64 outCount = 0;

            IntPtr outBuffer = IntPtr.Zero;
            Int32 iNumberOfUnitSchemaEntries = 0;
            // Success is tested against 0 here rather than the named WINBIO_E_OK constant used in
            // SendIoControl.
            if (QuavilorPassService.WinBioEnumBiometricUnits(QuavilorPassService.WINBIO_TYPE_FINGERPRINT, out outBuffer, out iNumberOfUnitSchemaEntries) == 0)
            {
                WinBioUnitSchema piUnitSchema = new WinBioUnitSchema();
                piUnitSchema.UnitId = 0;
                IntPtr tabScheme = outBuffer;
                for (int i = 0; i < iNumberOfUnitSchemaEntries; i++)
                {
                    WinBioUnitSchema tmpSchema = (WinBioUnitSchema)Marshal.PtrToStructure(tabScheme, typeof(WinBioUnitSchema));
                    if (tmpSchema.Model.Contains("Clavis PC"))
                        piUnitSchema = tmpSchema;
                    tabScheme = IntPtr.Add(tabScheme, Marshal.SizeOf(typeof(WinBioUnitSchema)));
                }
                // A UnitId of 0 is treated as "no matching unit", so no session is opened in that
                // case.
                if (piUnitSchema.UnitId != 0 && QuavilorPassService.WinBioOpenSession(QuavilorPassService.WINBIO_TYPE_FINGERPRINT, QuavilorPassService.WINBIO_POOL_SYSTEM, QuavilorPassService.WINBIO_FLAG_DEFAULT, IntPtr.Zero, 0, IntPtr.Zero, out outHandle) == 0)
                {
                    // The identity is marshaled into identity_ptr and read back. The same buffer
                    // is rewritten with the SID identity just before enumeration.
                    IntPtr identity_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(pIdentity));
                    Marshal.StructureToPtr(pIdentity, identity_ptr, false);
                    pIdentity = (WINBIO_IDENTITY)Marshal.PtrToStructure(identity_ptr, typeof(WINBIO_IDENTITY));

                    IntPtr outToken = IntPtr.Zero;
                    uint length = 0;
                    TOKEN tok = new TOKEN();
                    pIdentity.Type = WINBIO_ID_TYPE_NULL;
                    if (OpenProcessToken(GetCurrentProcess(), TOKEN_READ, out outToken))
                    {
                        // The TOKEN buffer is zeroed and its marshaled size is the length given to
                        // GetTokenInformation. A user SID that does not fit makes the call return
                        // false.
                        IntPtr tok_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(tok));
                        Marshal.StructureToPtr(tok, tok_ptr, false);
                        RtlZeroMemory(tok_ptr, Marshal.SizeOf(tok));
                        if (GetTokenInformation(outToken, TOKEN_INFORMATION_CLASS.TokenUser, tok_ptr, (uint)Marshal.SizeOf(tok), out length))
                        {
                            tok = (TOKEN)Marshal.PtrToStructure(tok_ptr, typeof(TOKEN));

                            // The Sid pointer refers into tok_ptr's memory, which is still
                            // allocated while CopySid copies the SID bytes into Data.
                            if (CopySid(SECURITY_MAX_SID_SIZE, pIdentity.Data, tok.tokenUser.User.Sid))
                            {
                                // Size records the actual SID length, up to the maximum given to
                                // CopySid, and Type switches to the SID identity type.
                                pIdentity.Size = GetLengthSid(tok.tokenUser.User.Sid);
                                pIdentity.Type = WINBIO_ID_TYPE_SID;
                                if (outToken != IntPtr.Zero)
                                {
                                    CloseHandle(outToken);
                                }

                                Marshal.StructureToPtr(pIdentity, identity_ptr, false);
                                // Enrollments are counted for this identity on the chosen unit
                                // only. Any count above zero means the user has at least one
                                // enrolled finger.
                                if (QuavilorPassService.WinBioEnumEnrollments(outHandle, (uint)piUnitSchema.UnitId, identity_ptr, out hOperation, out outCount) == 0)
                                {
                                    if (outCount > 0)
                                        returnValue = true;
                                }
                            }
                        }
                    }
                }
            }
            // Cleanup runs after every branch: the sub-factor array is freed if one was returned,
            // and the session is closed if one was opened.
            if (hOperation != IntPtr.Zero)
            {
                QuavilorPassService.WinBioFree(hOperation);
                hOperation = IntPtr.Zero;
            }
            if (outHandle != 0)
            {
                QuavilorPassService.WinBioCloseSession(outHandle);
                outHandle = 0;
            }
            return returnValue;
        }

        /// <summary>
        /// Succeeds on the first enrolled address whose hex form appears in deviceId. A failed
        /// GetEnrolledDevices leaves the list empty and the result false.
        /// </summary>
        public static Boolean IsRegisteredDevice(string deviceId)
        {
            Boolean isPairedDeviceAvailable = false;
            List<UInt64> devicesList = new List<UInt64>();
            GetEnrolledDevices(ref devicesList);
        
            foreach (UInt64 macAddress in devicesList)
            {
                // Hex digits are uppercased and leading zeros are dropped. Example: 0x0A0B becomes
                // "A0B", which matches an id such as "dev_a0b" after it too is uppercased.
                string deviceMacAddress = string.Format("{0:x}", macAddress).ToUpper();
                if (deviceId.ToUpper().Contains(deviceMacAddress))
                {
                    isPairedDeviceAvailable = true;
                    return isPairedDeviceAvailable;
                }
            }
            return isPairedDeviceAvailable;
        }
    }
}
