// Stand-in for the Windows Runtime namespace Windows.Security.Cryptography.Core (hash and MAC providers over System.Security.Cryptography).
using System;
using System.Security.Cryptography;
using Windows.Storage.Streams;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Sha256 => "SHA256";

        public static string Sha512 => "SHA512";
    }

    public static class MacAlgorithmNames
    {
        public static string HmacSha256 => "HMAC_SHA256";
    }

    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider(Func<HashAlgorithm> create)
        {
            _create = create;
            using (var algorithm = create()) HashLength = (uint)(algorithm.HashSize / 8);
        }

        private readonly Func<HashAlgorithm> _create;

        public uint HashLength { get; }

        /// <summary>
        /// Only SHA256 and SHA512 open here. Windows also opens MD5, SHA1 and SHA384.
        /// </summary>
        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            switch ((algorithm ?? string.Empty).ToUpperInvariant())
            {
                case "SHA256": return new HashAlgorithmProvider(SHA256.Create);
                case "SHA512": return new HashAlgorithmProvider(SHA512.Create);
                default: throw new ArgumentException("The algorithm is not supported: " + algorithm);
            }
        }

        public IBuffer HashData(IBuffer data)
        {
            using (var algorithm = _create()) return WinBuffer.FromBytes(algorithm.ComputeHash(WinBuffer.Of(data).CopyBytes()));
        }
    }

    public sealed class CryptographicKey
    {
        internal CryptographicKey(byte[] material, Func<byte[], HMAC> create)
        {
            Material = material;
            Create = create;
        }

        internal byte[] Material { get; }

        internal Func<byte[], HMAC> Create { get; }

    }

    public sealed class MacAlgorithmProvider
    {
        private readonly Func<byte[], HMAC> _create;

        private MacAlgorithmProvider(Func<byte[], HMAC> create)
        {
            _create = create;
        }

        /// <summary>
        /// Only HMAC_SHA256 opens here. Windows also opens HMAC_MD5, HMAC_SHA1, HMAC_SHA384 and
        /// HMAC_SHA512.
        /// </summary>
        public static MacAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            switch ((algorithm ?? string.Empty).ToUpperInvariant())
            {
                case "HMAC_SHA256": return new MacAlgorithmProvider(key => new HMACSHA256(key));
                default: throw new ArgumentException("The algorithm is not supported: " + algorithm);
            }
        }

        public CryptographicKey CreateKey(IBuffer keyMaterial)
            => new CryptographicKey(WinBuffer.Of(keyMaterial).CopyBytes(), _create);
    }

    public static class CryptographicEngine
    {
        /// <summary>The MAC of the data under the key.</summary>
        public static IBuffer Sign(CryptographicKey key, IBuffer data)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            using (var mac = key.Create(key.Material)) return WinBuffer.FromBytes(mac.ComputeHash(WinBuffer.Of(data).CopyBytes()));
        }
    }
}
