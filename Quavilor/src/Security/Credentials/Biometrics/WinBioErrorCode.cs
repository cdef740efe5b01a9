namespace Quavilor.Security.Credentials.Biometrics
{
    /// <summary>
    /// HRESULTs returned by the Windows Biometric Framework.
    /// </summary>
    public enum WinBioErrorCode
    {
        WINBIO_E_SUCCESS = 0,
        WINBIO_E_UNKNOWN_ID = unchecked((int)0x80098003),
        /// <summary>
        /// WINBIO_E_CANCELED: the operation was cancelled with WinBioCancel.
        /// </summary>
        Cancel = unchecked((int)0x80098004)
    }
}
