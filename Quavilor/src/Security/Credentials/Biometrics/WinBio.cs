/*
 * Wraps the Windows Biometric Framework functions in winbio.dll as managed methods, and each
 * failing return code becomes a WinBioException through WinBioException.ThrowOnError. A caller
 * opens a session with OpenSession and keeps the handle it gets back. It passes that handle to
 * EnumEnrollments, Identify, Cancel and finally CloseSession; EnumBiometricUnits needs no session.
 * Arrays that the framework allocates are copied into managed arrays and then released with
 * WinBioFree, so no native pointer is returned from this class. Identify treats the Cancel code as
 * a result rather than an exception, so a Cancel call on the same session ends its blocking wait.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.Security.Credentials.Biometrics
{
    /// <summary>
    /// The Windows Biometric Framework API (winbio.dll). Every call that fails throws a
    /// WinBioException carrying the returned code.
    /// </summary>
    public static class WinBio
    {
        private const string LibName = "winbio.dll";

        /// <summary>
        /// The count comes back as an IntPtr because the native count is pointer-sized; the public
        /// overload narrows it with ToInt64.
        /// </summary>
        [DllImport(LibName, EntryPoint = "WinBioEnumBiometricUnits")]
        private static extern WinBioErrorCode EnumBiometricUnits(WinBioBiometricType factor, out IntPtr unitSchemaArray, out IntPtr unitCount);

        /// <summary>
        /// unitCount is pointer-sized here, so OpenSession widens its int with new IntPtr.
        /// </summary>
        [DllImport(LibName, EntryPoint = "WinBioOpenSession")]
        private static extern WinBioErrorCode NativeOpenSession(WinBioBiometricType factor, WinBioPoolType poolType, WinBioSessionFlags flags, IntPtr unitArray, IntPtr unitCount, IntPtr databaseId, out int sessionHandle);

        [DllImport(LibName, EntryPoint = "WinBioEnumEnrollments")]
        private static extern WinBioErrorCode NativeEnumEnrollments(int sessionHandle, int unitId, byte[] identity, out IntPtr subFactorArray, out IntPtr subFactorCount);

        /// <summary>
        /// identity is a buffer the caller allocates and the native call fills; [Out] makes the
        /// marshaller copy its contents back into the managed array.
        /// </summary>
        [DllImport(LibName, EntryPoint = "WinBioIdentify")]
        private static extern WinBioErrorCode NativeIdentify(int sessionHandle, out int unitId, [Out] byte[] identity, out WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail);

        [DllImport(LibName, EntryPoint = "WinBioCancel")]
        private static extern WinBioErrorCode NativeCancel(int sessionHandle);

        [DllImport(LibName, EntryPoint = "WinBioCloseSession")]
        private static extern WinBioErrorCode NativeCloseSession(int sessionHandle);

        /// <summary>
        /// Releases memory the framework allocated for an output array; it is called only in
        /// finally blocks, after the data has been copied.
        /// </summary>
        [DllImport(LibName, EntryPoint = "WinBioFree")]
        private static extern WinBioErrorCode Free(IntPtr address);

        public static WinBioUnitSchema[] EnumBiometricUnits(WinBioBiometricType factor)
        {
            IntPtr pointer;
            IntPtr count;
            WinBioException.ThrowOnError(EnumBiometricUnits(factor, out pointer, out count), "WinBioEnumBiometricUnits failed");
            try
            {
                // One schema per unit; with a count of 0 the array is empty and the loop never
                // runs, so no pointer is read.
                var units = new WinBioUnitSchema[count.ToInt64()];
                int size = Marshal.SizeOf(typeof(WinBioUnitSchema));
                for (int i = 0; i < units.Length; i++)
                {
                    // Steps through the native array by the marshalled structure size: with a size
                    // of s, unit 2 starts at pointer + 2 * s. PtrToStructure copies the
                    // fixed-length strings into managed strings, so nothing refers to native
                    // memory after Free.
                    units[i] = (WinBioUnitSchema)Marshal.PtrToStructure(new IntPtr(pointer.ToInt64() + (long)i * size), typeof(WinBioUnitSchema));
                }
                return units;
            }
            finally
            {
                // The finally frees the native array even if marshalling throws; it is reached
                // only when the native call succeeded, because ThrowOnError runs before the try.
                if (pointer != IntPtr.Zero)
                {
                    Free(pointer);
                }
            }
        }

        public static void OpenSession(WinBioBiometricType factor, WinBioPoolType poolType, WinBioSessionFlags flags, IntPtr unitArray, int unitCount, IntPtr databaseId, out int sessionHandle)
        {
            // The native call writes sessionHandle; the caller owns it and passes it to
            // CloseSession when done.
            WinBioException.ThrowOnError(NativeOpenSession(factor, poolType, flags, unitArray, new IntPtr(unitCount), databaseId, out sessionHandle), "WinBioOpenSession failed");
        }

        /// <summary>
        /// The sub-factors (fingers) enrolled for the identity on the unit; throws when there are none.
        /// </summary>
        public static WinBioBiometricSubType[] EnumEnrollments(int sessionHandle, int unitId, WinBioIdentity identity)
        {
            IntPtr pointer;
            IntPtr count;
            // The identity is serialized to its fixed 76-byte layout before the call.
            WinBioException.ThrowOnError(NativeEnumEnrollments(sessionHandle, unitId, identity.GetBytes(), out pointer, out count), "WinBioEnumEnrollments failed");
            try
            {
                var subFactors = new WinBioBiometricSubType[count.ToInt64()];
                for (int i = 0; i < subFactors.Length; i++)
                {
                    // Each sub-factor is one byte, so the i-th element is read at byte offset i.
                    subFactors[i] = (WinBioBiometricSubType)Marshal.ReadByte(pointer, i);
                }
                return subFactors;
            }
            finally
            {
                if (pointer != IntPtr.Zero)
                {
                    Free(pointer);
                }
            }
        }

        /// <summary>
        /// Waits for a sample and identifies it. Returns true when the wait was cancelled with
        /// Cancel; any other failure throws.
        /// </summary>
        public static bool Identify(int sessionHandle, out int unitId, out WinBioIdentity identity, out WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail)
        {
            // The buffer has the size of the native identity structure, so the call can fill it in
            // place.
            byte[] bytes = new byte[WinBioIdentity.Size];
            WinBioErrorCode code = NativeIdentify(sessionHandle, out unitId, bytes, out subFactor, out rejectDetail);
            // The identity is decoded before the code is checked, so it is also set when the wait
            // was cancelled, from whatever bytes the buffer holds.
            identity = new WinBioIdentity(bytes);
            if (code == WinBioErrorCode.Cancel)
            {
                return true;
            }
            // Success falls through and returns false; every other code throws here.
            WinBioException.ThrowOnError(code, "WinBioIdentify failed");
            return false;
        }

        public static void Cancel(int sessionHandle)
        {
            // A pending Identify on the same session then returns true.
            WinBioException.ThrowOnError(NativeCancel(sessionHandle), "WinBioCancel failed");
        }

        public static void CloseSession(int sessionHandle)
        {
            WinBioException.ThrowOnError(NativeCloseSession(sessionHandle), "WinBioCloseSession failed");
        }
    }
}
