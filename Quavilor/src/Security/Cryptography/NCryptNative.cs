/*
 * Declares P/Invoke entry points into the Windows CNG key storage library, ncrypt.dll, for opening
 * a key storage provider, creating or opening persisted keys, setting and reading their
 * properties, exporting them, and doing asymmetric encryption and decryption. Several functions
 * are declared twice, once with a SafeHandle type and once with a raw IntPtr, so callers can pick
 * between handles released automatically and handles they free themselves with NCryptFreeObject.
 * The CNG order these serve is: open a provider, create a persisted key, set its properties,
 * finalize it, then use it; an existing key is reached with NCryptOpenKey instead.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// Each method returns the CNG status code, zero on success, and SetLastError lets a caller
    /// read Marshal.GetLastWin32Error after a failing call.
    /// </summary>
    internal class NCryptNative
    {
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptFreeObject")]
        public static extern int NCryptFreeObject(IntPtr hObject);

        /// <summary>
        /// These overloads share one native entry point and differ only in how the handle is
        /// marshaled; the IntPtr form is for handles not wrapped in a SafeHandle.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptFreeObject")]
        public static extern int NCryptFreeObject(SafeNCryptProviderHandle hObject);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptFreeObject")]
        public static extern int NCryptFreeObject(SafeNCryptKeyHandle hObject);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptOpenStorageProvider")]
        public static extern int NCryptOpenStorageProvider(
            out SafeNCryptProviderHandle pProvider,
            string sProvider,
            int flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptCreatePersistedKey")]
        public static extern int NCryptCreatePersistedKey(
            SafeNCryptProviderHandle hProvider,
            out SafeNCryptKeyHandle phKey,
            string pszAlgId,
            string pszKeyName,
            int dwLegacyKeySpec,
            CngKeyCreationOptions dwFlags);

        /// <summary>
        /// With the IntPtr form of phKey nothing owns the new key handle, so the caller must
        /// release it with NCryptFreeObject; it pairs with the IntPtr overloads of
        /// NCryptSetProperty and NCryptFinalizeKey.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptCreatePersistedKey")]
        public static extern int NCryptCreatePersistedKey(
            SafeNCryptProviderHandle hProvider,
            out IntPtr phKey,
            string pszAlgId,
            string pszKeyName,
            int dwLegacyKeySpec,
            CngKeyCreationOptions dwFlags);

        /// <summary>
        /// pbInput is marshaled as UTF-16 text and cbInput counts bytes, not characters: a
        /// three-character value takes 6 bytes, 8 with its terminating null.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptSetProperty")]
        public static extern int NCryptSetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            [MarshalAs(UnmanagedType.LPWStr)]string pbInput,
            int cbInput,
            int dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptSetProperty")]
        public static extern int NCryptSetProperty(
            IntPtr hObject,
            string pszProperty,
            [MarshalAs(UnmanagedType.LPWStr)]string pbInput,
            int cbInput,
            int dwFlags);

        /// <summary>
        /// Calling with a null pbOutput and a cbOutput of 0 makes pcbResult report the size needed,
        /// so a caller can size the array and call again.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptGetProperty")]
        internal static extern int NCryptGetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            [Out][MarshalAs(UnmanagedType.LPArray)]byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            CngPropertyOptions dwFlags);

        /// <summary>
        /// A key made by NCryptCreatePersistedKey cannot be used for encryption or export until it
        /// is finalized, so its properties must be set before this call.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptFinalizeKey")]
        public static extern int NCryptFinalizeKey(
            SafeNCryptKeyHandle hKey,
            int dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptFinalizeKey")]
        public static extern int NCryptFinalizeKey(
            IntPtr hKey,
            int dwFlags);

        /// <summary>
        /// hExportKey and pParameterList take IntPtr.Zero when no wrapping key or parameter list is
        /// used; the output array follows the same size-query pattern as NCryptGetProperty.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptExportKey")]
        public static extern int NCryptExportKey
        (
            SafeNCryptKeyHandle hKey,
            IntPtr hExportKey,
            string pszBlobType,
            IntPtr pParameterList,
            [Out][MarshalAs(UnmanagedType.LPArray)]byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            int dwFlags
        );

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptOpenKey")]
        public static extern int NCryptOpenKey(
            SafeNCryptProviderHandle hProvider,
            out SafeNCryptKeyHandle phKey,
            string pszKeyName,
            int dwLegacyKeySpec,
            CngKeyOpenOptions dwFlags);

        /// <summary>
        /// pvPadding points to the padding information that matches the mode chosen in dwFlags, and
        /// pcbResult gives the bytes actually written, which can be fewer than cbOutput.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptEncrypt")]
        public static extern int NCryptEncrypt(
            SafeNCryptKeyHandle hKey,
            [MarshalAs(UnmanagedType.LPArray), In]byte[] pbInput,
            int cbInput,
            [In]IntPtr pvPadding,
            [MarshalAs(UnmanagedType.LPArray), Out]byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            AsymmetricPaddingMode dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NCryptDecrypt")]
        public static extern int NCryptDecrypt(
            SafeNCryptKeyHandle hKey,
            [MarshalAs(UnmanagedType.LPArray), In]byte[] pbInput,
            int cbInput,
            [In]IntPtr pvPadding,
            [MarshalAs(UnmanagedType.LPArray), Out]byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            AsymmetricPaddingMode dwFlags);
    }
}
