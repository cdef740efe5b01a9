using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.Credentials.Biometrics;
using Quavilor.SystemServices;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Lazily created shared instance. Enrollment checks and identification share one session
    /// handle.
    /// </summary>
    public class BiometricsAuthentication
    {
        private static BiometricsAuthentication _current;
        /// <summary>
        /// Zero means no open session. CancelFingerprint and CloseCurrentSession do nothing while
        /// it is zero.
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

        public event EventHandler<WinBioErrorCode> IdentificationCompleted;

        public Boolean IsFingerprintEnrolled()
        {
            LogManager.Instance.Write("In");

            Boolean isEnrolled = false;

            try
            {
                WinBioUnitSchema[] unitSchemata = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);

                // With no fingerprint units, no session is opened and the result stays false.
                if (unitSchemata.Any())
                {
                    WinBioIdentity winbioIdentity = new WinBioIdentity(WinBioIdentityType.Sid, UserSession.GetLastLoggedOnUserSid());

                    WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.System, 0, IntPtr.Zero, 0, IntPtr.Zero, out _sessionHandle);

                    foreach (var unitSchema in unitSchemata)
                    {
                        try
                        {
                            // The first unit whose enumeration does not throw counts as enrolled.
                            // A WinBioException only moves on to the next unit.
                            WinBio.EnumEnrollments(_sessionHandle, unitSchema.UnitId, winbioIdentity);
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
                // Runs on every path, including an exception from OpenSession, so the check leaves
                // no session open.
                CloseCurrentSession();
            }

            LogManager.Instance.Write("isEnrolled : " + isEnrolled);

            return isEnrolled;
        }

        public void IdentifyFingerprint()
        {
            LogManager.Instance.Write("In");

            // Stops and closes any identification still running before the new session replaces
            // the shared handle.
            CancelFingerprint();

            // Identify blocks until a finger is read or the session is cancelled, so it runs off
            // the caller's thread. The outcome arrives only through IdentificationCompleted.
            Task.Run(() =>
            {
                WinBioErrorCode errorCode = 0;
                WinBioRejectDetail rejectDetail = 0;
                WinBioBiometricSubType subFactor = 0;
                WinBioIdentity winbioIdentity;
                Int32 unitId = 0;
                Boolean result = false;

                try
                {
                    WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.System, 0, IntPtr.Zero, 0, IntPtr.Zero, out _sessionHandle);

                    LogManager.Instance.Write("Identify Fingerprint...");

                    result = WinBio.Identify(_sessionHandle, out unitId, out winbioIdentity, out subFactor, out rejectDetail);
                    if (!result)
                    {
                        LogManager.Instance.Write("Identify Success!!!");
                    }
                }
                catch (WinBioException e)
                {
                    errorCode = e.ErrorCode;

                    // WINBIO_E_UNKNOWN_ID means a finger was read but matched no enrolled
                    // identity.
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
                    if (result)
                    {
                        LogManager.Instance.Write("Identify Canceled");
                        errorCode = WinBioErrorCode.Cancel;
                    }
                    else
                    {
                        LogManager.Instance.Write("Ok");
                    }

                    // The session is closed before the event fires, so a handler can start a new
                    // identification.
                    CloseCurrentSession();
                    // Raised on the worker thread. The code is 0 unless an exception was caught or
                    // the Cancel branch above ran.
                    IdentificationCompleted?.Invoke(this, errorCode);

                    LogManager.Instance.Write("Out");
                }
            });
        }

        public WinBioErrorCode CancelFingerprint()
        {
            LogManager.Instance.Write("In");

            WinBioErrorCode errorCode = 0;

            try
            {
                // With no open session there is nothing to cancel, and the method returns 0.
                if(_sessionHandle != 0)
                {
                    WinBio.Cancel(_sessionHandle);
                    CloseCurrentSession();
                }
            }
            catch (WinBioException e)
            {
                // If Cancel throws, CloseCurrentSession is skipped and the handle stays set.
                errorCode = e.ErrorCode;
            }

            LogManager.Instance.Write("Out");

            return errorCode;
        }

        private void CloseCurrentSession()
        {
            LogManager.Instance.Write("In");

            if (_sessionHandle != 0)
            {
                WinBio.CloseSession(_sessionHandle);
                _sessionHandle = 0;
            }
        }
    }
}
