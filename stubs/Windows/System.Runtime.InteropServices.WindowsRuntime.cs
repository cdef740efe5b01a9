// Stand-in for the Windows Runtime interop extension methods of System.Runtime.InteropServices.WindowsRuntime (IBuffer and byte arrays).
using global::Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the array itself (not a copy); its Length is the array's length.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return global::Windows.Storage.Streams.Buffer.FromBytes(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return global::Windows.Storage.Streams.Buffer.Of(source).CopyBytes();
        }

        public static void CopyTo(this IBuffer source, uint sourceIndex, byte[] destination, int destinationIndex, int count)
        {
            var from = global::Windows.Storage.Streams.Buffer.Of(source);
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (sourceIndex + (uint)count > from.Length) throw new ArgumentException("The source buffer is too small.");
            Buffer.BlockCopy(from.Data, from.Offset + (int)sourceIndex, destination, destinationIndex, count);
        }

        public static void CopyTo(this IBuffer source, uint sourceIndex, IBuffer destination, uint destinationIndex, uint count)
        {
            var from = global::Windows.Storage.Streams.Buffer.Of(source);
            var to = global::Windows.Storage.Streams.Buffer.Of(destination);
            if (sourceIndex + count > from.Length) throw new ArgumentException("The source buffer is too small.");
            if (destinationIndex + count > to.Capacity) throw new ArgumentException("The destination buffer is too small.");
            Buffer.BlockCopy(from.Data, from.Offset + (int)sourceIndex, to.Data, to.Offset + (int)destinationIndex, (int)count);
            if (to.Length < destinationIndex + count) to.Length = destinationIndex + count;
        }

        public static void CopyTo(this byte[] source, int sourceIndex, IBuffer destination, uint destinationIndex, int count)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var to = global::Windows.Storage.Streams.Buffer.Of(destination);
            if (destinationIndex + (uint)count > to.Capacity) throw new ArgumentException("The destination buffer is too small.");
            Buffer.BlockCopy(source, sourceIndex, to.Data, to.Offset + (int)destinationIndex, count);
            if (to.Length < destinationIndex + (uint)count) to.Length = destinationIndex + (uint)count;
        }
    }
}
