/*
 * Wraps a WinBioErrorCode in an exception and offers ThrowOnError helpers that either return
 * quietly on WINBIO_E_SUCCESS or throw a WinBioException for any other code; WinBioVersion formats
 * a major/minor pair.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Runtime.CompilerServices;

namespace Quavilor.Security.Credentials.Biometrics
{
    public class WinBioException : Exception
    {
        public WinBioErrorCode ErrorCode { get; private set; }
        public string MemberName { get; private set; }
        public WinBioException(string message) : base(message) { }
        /// <summary>
        /// Unlike the overloads below, this one does not set HResult from the code, so HResult
        /// keeps the base Exception default.
        /// </summary>
        public WinBioException(WinBioErrorCode errorCode) : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }
        public WinBioException(WinBioErrorCode errorCode, string message) : base($"{message}: {errorCode}")
        {
            HResult = (int)errorCode;
            ErrorCode = errorCode;
        }
        /// <summary>
        /// The message puts the member name first, for example "[Open] call failed : &lt;code&gt;".
        /// </summary>
        public WinBioException(WinBioErrorCode errorCode, string message, string memberName) :
            base($"[{memberName}] {message} : {errorCode}")
        {
            HResult = (int)errorCode;
            ErrorCode = errorCode;
            MemberName = memberName;
        }
        public static void ThrowOnError(WinBioErrorCode errorCode)
        {
            if (errorCode == WinBioErrorCode.WINBIO_E_SUCCESS)
            {
                return;
            }
            throw new WinBioException(errorCode);
        }

        /// <summary>
        /// CallerMemberName makes the compiler fill memberName with the calling method's name, so
        /// callers pass only the code and message; success and failure are both logged before
        /// returning or throwing.
        /// </summary>
        public static void ThrowOnError(WinBioErrorCode errorCode, string message, [CallerMemberName] string memberName = "")
        {
            if (errorCode == Biometrics.WinBioErrorCode.WINBIO_E_SUCCESS)
            {
                LogManager.Instance.Write("BiometricService.WinBioApi." +
                    memberName + " Success", "ThrowOnError", "D:\\Quavilor Flow\\Sources\\v4.5.8.0\\EvvoDex(.NET)\\Security\\Credentials\\Biometrics\\WinBioException.cs", 57);
                return;
            }
            LogManager.Instance.Write("WinBio Exception Occured !!! " + message +
                " Errorcode : " + errorCode.ToString() + " MemberName : " + memberName,
                "ThrowOnError", "D:\\Quavilor Flow\\Sources\\v4.5.8.0\\EvvoDex(.NET)\\Security\\Credentials\\Biometrics\\WinBioException.cs", 60);
            throw new WinBioException(errorCode, message, memberName);
        }
    }

    public struct WinBioVersion
    {
        public int MajorVersion;
        public int MinorVersion;
        /// <summary>
        /// For MajorVersion 1 and MinorVersion 0 this yields "1.0".
        /// </summary>
        public override string ToString()
        {
            return $"{MajorVersion}.{MinorVersion}";
        }
    }
}
