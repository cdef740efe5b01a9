/*
 * Reads LogonUI settings from the local machine registry through RegistrySettings and reports the
 * logon idle time and whether the last logon used a biometric credential provider. Each method is
 * static and reads the registry again on every call, so nothing is cached between calls.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.Security.Authentication
{
    public class LogonInformation
    {
        private const string LogonUISubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";

        // Defined by per machine option.
        private const string LastLoggedOnProviderValueName = "LastLoggedOnProvider";
        private const string IdleTimeValueName = "IdleTime";

        private const string WinBioCredentialProvider = @"{BEC09223-B018-416D-A0AC-523971B639F5}";
        private const string IrisCredentialProvider = @"{C885AA15-1764-4293-B82A-0586ADD46B35}";
        private const string FaceCredentialProvider = @"{8AF662BF-65A0-4D0A-A540-A338A999D36F}";

        public static int GetLogonIdleTime()
        {
            return RegistrySettings.GetLocalMachineDWord(LogonUISubkey, IdleTimeValueName);
        }

        public static bool IsLastLoggedOnFingerprintProvider()
        {
            bool isFingerprint = false;
            // The stored value is compared by exact, case-sensitive string equality, so a GUID
            // stored in lowercase or without braces would not match the constant and the result is
            // false.
            string logonProvider = RegistrySettings.GetLocalMachineString(LogonUISubkey,
                LastLoggedOnProviderValueName);
            if (logonProvider == WinBioCredentialProvider)
            {
                isFingerprint = true;
            }

            LogManager.Instance.Write("isFingerprintProvider : " + isFingerprint.ToString(),
                "IsLastLoggedOnFingerprintProvider", "D:\\Quavilor Flow\\Sources\\v4.5.8.0\\EvvoDex(.NET)\\Security\\Authentication\\LogonInformation.cs", 40);
            return isFingerprint;
        }

        public static bool IsLastLoggedOnBiometricProvider()
        {
            bool isBiometric = false;
            string logonProvider = RegistrySettings.GetLocalMachineString(LogonUISubkey,
                LastLoggedOnProviderValueName);
            // Three provider constants count as biometric here, while the fingerprint check above
            // accepts only the first of them, so a face or iris logon returns true here but false
            // there.
            if (logonProvider == WinBioCredentialProvider 
                || logonProvider == IrisCredentialProvider
                || logonProvider == FaceCredentialProvider)
            {
                isBiometric = true;
            }
            return isBiometric;
        }
    }
}
