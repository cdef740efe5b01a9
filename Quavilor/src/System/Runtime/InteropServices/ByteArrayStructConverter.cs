/*
 * Converts a struct to and from its raw bytes by staging the data in unmanaged memory sized to the
 * struct's marshaled layout. Both directions allocate with AllocHGlobal and free the block in a
 * finally block, so it is released even when copying or marshaling throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.SystemServices.Runtime.InteropServices
{
    public static class ByteArrayStructConverter
    {
        public static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            IntPtr rawData = IntPtr.Zero;
            try
            {
                int rawSize = Marshal.SizeOf(typeof(T));
                rawData = Marshal.AllocHGlobal(rawSize);
                // Copies exactly the marshaled size, so bytes must hold at least that many; any
                // bytes past it are ignored.
                Marshal.Copy(bytes, 0, rawData, rawSize);
                return (T)Marshal.PtrToStructure(rawData, typeof(T));
            }
            finally
            {
                if (rawData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(rawData);
                }
            }
        }

        public static byte[] ToByteArray<T>(T obj) where T : struct
        {
            IntPtr rawData = IntPtr.Zero;
            try
            {
                int rawSize = Marshal.SizeOf(typeof(T));
                rawData = Marshal.AllocHGlobal(rawSize);
                // Passes false because the block is freshly allocated and holds no earlier
                // structure whose fields would need freeing.
                Marshal.StructureToPtr(obj, rawData, false);
                byte[] rawDatas = new byte[rawSize];
                Marshal.Copy(rawData, rawDatas, 0, rawSize);
                return rawDatas;
            }
            finally
            {
                if (rawData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(rawData);
                }
            }
        }
    }
}
