/*
 * Checks whether the last logged-on user has fingerprint enrollments, and runs fingerprint
 * identification in the background through the WinBio wrapper. IsFingerprintEnrolled opens and
 * closes its own short-lived session and never touches shared state. IdentifyFingerprint,
 * CancelFingerprint and CloseCurrentSession share _sessionHandle, the session of the
 * identification in flight. Each of them swaps that field with Interlocked before closing a
 * handle, so exactly one caller closes any given session. Results reach callers only through
 * IdentificationCompleted, which is raised on the worker thread.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.Credentials.Biometrics;
using Quavilor.SystemServices;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class BiometricsAuthentication
    {
        /// <summary>
        /// Created on the first read of Current and reused by every later read.
        /// </summary>
        private static BiometricsAuthentication _current;
        /// <summary>
        /// Session of the running identification, or 0 when none is running.
        /// </summary>
        private Int32 _sessionHandle = 0;

        public static BiometricsAuthentication Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new BiometricsAuthentication();
                }
                return _current;
            }
        }

        /// <summary>
        /// Raised once per IdentifyFingerprint run, from the background task, with 0, the caught
        /// WinBio error code, or Cancel.
        /// </summary>
        public event EventHandler<WinBioErrorCode> IdentificationCompleted;

        /// <summary>
        /// Returns true as soon as EnumEnrollments succeeds on any fingerprint unit for the last
        /// logged-on user's SID. Units that throw are logged and skipped. With no units present, it
        /// returns false without opening a session.
        /// </summary>
        public Boolean IsFingerprintEnrolled()
        {
            LogManager.Instance.Write("In");

            Boolean isEnrolled = false;
            Int32 sessionHandle = 0;

            try
            {
                WinBioUnitSchema[] unitSchemata = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);

                if (unitSchemata.Any())
                {
                    WinBioIdentity winbioIdentity = new WinBioIdentity(WinBioIdentityType.Sid, UserSession.GetLastLoggedOnUserSid());

                    WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.System, 0, IntPtr.Zero, 0, IntPtr.Zero, out sessionHandle);

                    foreach (var unitSchema in unitSchemata)
                    {
                        try
                        {
                            // Success is judged only by the absence of an exception; the
                            // enumeration result is not inspected.
                            WinBio.EnumEnrollments(sessionHandle, unitSchema.UnitId, winbioIdentity);
                            isEnrolled = true;
                            break;
                        }
                        catch (WinBioException e)
                        {
                            LogManager.Instance.Write("EnumEnrollments WinBioException : " + e.ErrorCode);
                        }
                    }
                }
            }
            catch (WinBioException e)
            {
                LogManager.Instance.Write("WinBioException : " + e.ErrorCode);
            }
            finally
            {
                if (sessionHandle != 0)
                {
                    WinBio.CloseSession(sessionHandle);
                }
            }

            LogManager.Instance.Write("isEnrolled : " + isEnrolled);

            return isEnrolled;
        }

        public void IdentifyFingerprint()
        {
            LogManager.Instance.Write("In");

            // Cancels and closes any earlier run first, so that run's finally no longer finds its
            // handle in _sessionHandle and leaves the close to this call.
            CancelFingerprint();

            Task.Run(() =>
            {
                WinBioErrorCode errorCode = 0;
                WinBioRejectDetail rejectDetail = 0;
                WinBioBiometricSubType subFactor = 0;
                WinBioIdentity winbioIdentity;
                Int32 unitId = 0;
                Int32 sessionHandle = 0;
                Boolean result = false;

                try
                {
                    WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.System, 0, IntPtr.Zero, 0, IntPtr.Zero, out sessionHandle);
                    // Publishes this session for CancelFingerprint. If another run stored a handle
                    // in the meantime, that run is cancelled and closed here.
                    Int32 previousHandle = Interlocked.Exchange(ref _sessionHandle, sessionHandle);
                    if (previousHandle != 0)
                    {
                        WinBio.Cancel(previousHandle);
                        WinBio.CloseSession(previousHandle);
                    }

                    LogManager.Instance.Write("Identify Fingerprint...");

                    // Blocks the worker thread until a finger is read, the session is cancelled,
                    // or WinBio throws.
                    result = WinBio.Identify(sessionHandle, out unitId, out winbioIdentity, out subFactor, out rejectDetail);
                    if (!result)
                    {
                        LogManager.Instance.Write("Identify Success!!!");
                    }
                }
                catch (WinBioException e)
                {
                    errorCode = e.ErrorCode;

                    if (e.ErrorCode == WinBioErrorCode.WINBIO_E_UNKNOWN_ID)
                    {
                        LogManager.Instance.Write("There is not a fingerprint which is matched");
                    }
                    else
                    {
                        LogManager.Instance.Write("Errorcode : " + errorCode);
                    }
                }
                finally
                {
                    // A true result from Identify is reported to listeners as Cancel. Otherwise
                    // errorCode keeps 0 or the value caught above.
                    if (result)
                    {
                        LogManager.Instance.Write("Identify Canceled");
                        errorCode = WinBioErrorCode.Cancel;
                    }
                    else
                    {
                        LogManager.Instance.Write("Ok");
                    }

                    // Closes the session only if the field still holds this handle. If
                    // CancelFingerprint or a newer run already swapped it out, that caller owns
                    // the close, so the handle is never closed twice.
                    if (sessionHandle != 0 && Interlocked.CompareExchange(ref _sessionHandle, 0, sessionHandle) == sessionHandle)
                    {
                        WinBio.CloseSession(sessionHandle);
                    }
                    // Fires on every path, including errors.
                    IdentificationCompleted?.Invoke(this, errorCode);

                    LogManager.Instance.Write("Out");
                }
            });
        }

        /// <summary>
        /// Returns 0 when no session is running or the cancel succeeded. Otherwise it returns the
        /// WinBio error code, and in that case CloseCurrentSession is skipped and the handle stays
        /// in _sessionHandle.
        /// </summary>
        public WinBioErrorCode CancelFingerprint()
        {
            LogManager.Instance.Write("In");

            WinBioErrorCode errorCode = 0;

            try
            {
                if(_sessionHandle != 0)
                {
                    WinBio.Cancel(_sessionHandle);
                    CloseCurrentSession();
                }
            }
            catch (WinBioException e)
            {
                errorCode = e.ErrorCode;
            }

            LogManager.Instance.Write("Out");

            return errorCode;
        }

        private void CloseCurrentSession()
        {
            LogManager.Instance.Write("In");

            // The atomic take-and-clear means that whichever caller gets the non-zero value is the
            // one that closes it.
            Int32 sessionHandle = Interlocked.Exchange(ref _sessionHandle, 0);
            if (sessionHandle != 0)
            {
                WinBio.CloseSession(sessionHandle);
            }
        }
    }
}
