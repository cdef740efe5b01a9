// Stand-in for the Windows Runtime namespace Windows.Security.Cryptography (CryptographicBuffer over System.Security.Cryptography).
using System;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8 = 0,
    }

    public static class CryptographicBuffer
    {
        /// <summary>
        /// Always UTF-8, with the argument ignored, whereas Windows also offers UTF-16 little- and
        /// big-endian.
        /// </summary>
        private static Encoding EncodingOf(BinaryStringEncoding encoding) => Encoding.UTF8;

        public static bool Compare(IBuffer object1, IBuffer object2)
        {
            if (object1 == null || object2 == null) return object1 == null && object2 == null;
            var a = WinBuffer.Of(object1).CopyBytes();
            var b = WinBuffer.Of(object2).CopyBytes();
            if (a.Length != b.Length) return false;
            var diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer)
            => EncodingOf(encoding).GetString(WinBuffer.Of(buffer).CopyBytes());

        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
            => WinBuffer.FromBytes(EncodingOf(encoding).GetBytes(value ?? string.Empty));

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : WinBuffer.Of(buffer).CopyBytes();
        }

        public static IBuffer CreateFromByteArray(byte[] value)
            => WinBuffer.FromBytes(value == null ? new byte[0] : (byte[])value.Clone());

        public static IBuffer DecodeFromBase64String(string value)
            => WinBuffer.FromBytes(Convert.FromBase64String(value ?? string.Empty));

        public static string EncodeToBase64String(IBuffer buffer)
            => Convert.ToBase64String(WinBuffer.Of(buffer).CopyBytes());

        public static IBuffer GenerateRandom(uint length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return WinBuffer.FromBytes(bytes);
        }
    }
}
