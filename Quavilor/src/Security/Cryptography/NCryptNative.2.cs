/*
 * Declares managed entry points into the CNG key storage functions of ncrypt.dll. Callers use them
 * to open a storage provider, create or open a key, set and read its properties, and then export
 * the key or encrypt and decrypt with it. Every function returns an int status, where zero means
 * success, and records the Win32 last error for Marshal.GetLastWin32Error. A newly created
 * persisted key must have its properties set and then be passed to NCryptFinalizeKey before it can
 * be exported or used. Most functions come as pairs, one taking a safe handle wrapper and one
 * taking a raw IntPtr.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// Provides functionality to perform cryptographic operations by using Microsoft Cryptography API: Next Generation (CNG).
    /// </summary>
    internal class NCryptNative
    {
        /// <summary>
        /// The IntPtr form releases handles obtained through the raw IntPtr overloads, since
        /// nothing frees those automatically.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptFreeObject(IntPtr hObject);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptFreeObject(SafeNCryptProviderHandle hObject);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptFreeObject(SafeNCryptKeyHandle hObject);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptOpenStorageProvider(out SafeNCryptProviderHandle pProvider, string sProvider, int flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptCreatePersistedKey(SafeNCryptProviderHandle hProvider, out SafeNCryptKeyHandle phKey, string pszAlgId, string pszKeyName, int dwLegacyKeySpec, CngKeyCreationOptions dwFlags);

        /// <summary>
        /// Returns the key as a raw IntPtr, so the caller owns it and must release it with
        /// NCryptFreeObject(IntPtr) on every path, including when a later set-property or finalize
        /// call fails.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptCreatePersistedKey(SafeNCryptProviderHandle hProvider, out IntPtr phKey, string pszAlgId, string pszKeyName, int dwLegacyKeySpec, CngKeyCreationOptions dwFlags);

        /// <summary>
        /// cbInput counts the bytes of the UTF-16 string, not its characters: a five-character
        /// value is 10 bytes, or 12 if the terminating null is included.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptSetProperty(SafeNCryptHandle hObject, string pszProperty, string pbInput, int cbInput, int dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptSetProperty(IntPtr hObject, string pszProperty, string pbInput, int cbInput, int dwFlags);

        /// <summary>
        /// With a null pbOutput and a cbOutput of zero, CNG reports the needed size in pcbResult,
        /// so callers can size a buffer and call again.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int NCryptGetProperty(SafeNCryptHandle hObject, string pszProperty, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptFinalizeKey(SafeNCryptKeyHandle hKey, int dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptFinalizeKey(IntPtr hKey, int dwFlags);

        /// <summary>
        /// An hExportKey of zero exports the blob without wrapping it under another key, and
        /// pcbResult receives the blob length.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptExportKey(SafeNCryptKeyHandle hKey, IntPtr hExportKey, string pszBlobType, IntPtr pParameterList, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptOpenKey(SafeNCryptProviderHandle hProvider, out SafeNCryptKeyHandle phKey, string pszKeyName, int dwLegacyKeySpec, CngKeyOpenOptions dwFlags);

        /// <summary>
        /// pvPadding points to padding information matching the mode given in dwFlags.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptEncrypt(SafeNCryptKeyHandle hKey, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, [In] IntPtr pvPadding, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, AsymmetricPaddingMode dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NCryptDecrypt(SafeNCryptKeyHandle hKey, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, [In] IntPtr pvPadding, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, AsymmetricPaddingMode dwFlags);
    }
}
