/*
 * Runs one ECDH P-256 exchange and derives keys, a PIN and challenge checks from its shared
 * secret, keeping all state in static fields reached through the Instance singleton. The expected
 * order is CreateEcdhKeyPair, then GetPubKey to send the local key, SetRemotePubKey with the
 * peer's key, and CalculateSecret. After that, CreateDeviceKeyAndAuthKeyForCDF splits a SHA-512 of
 * the secret into two 32-byte keys, and CreateUserPIN turns the secret into up to six digits.
 * CreateChallengeData followed by VerifyChallengeData checks through HMAC-SHA256 that the peer
 * holds the same secret. Several steps report failure by logging and returning false rather than
 * throwing.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    internal partial class EcdhHelper
    {
        /// <summary>
        /// Created on the first read of Instance. Every instance shares the static fields below, so
        /// starting a new exchange overwrites the previous one's state.
        /// </summary>
        private static EcdhHelper _instance = null;
        /// <summary>
        /// Holds the local private key after CreateEcdhKeyPair, and CalculateSecret pairs it with
        /// _ecdhRemotePubKey.
        /// </summary>
        private static ECDHBasicAgreement _ecdhKeyAgree = new ECDHBasicAgreement();

        /// <summary>
        /// Holds the DER encodings of the local pair (PKCS#8 for the private key,
        /// SubjectPublicKeyInfo for the public key). Both stay null until CreateEcdhKeyPair
        /// succeeds.
        /// </summary>
        private static byte[] _ecdhPriKey = null;
        private static byte[] _ecdhPubKey = null;
        private static AsymmetricKeyParameter _ecdhRemotePubKey = null;

        /// <summary>
        /// Starts at zero, and CreateDeviceKeyAndAuthKeyForCDF reads a zero sign as meaning no
        /// secret has been computed yet.
        /// </summary>
        private static BigInteger _ecdhCalculatedSecret = BigInteger.Zero;

        /// <summary>
        /// Fixed 32-byte buffers that CreateDeviceKeyAndAuthKeyForCDF overwrites in place. The
        /// getters hand out these same arrays.
        /// </summary>
        private static byte[] _deviceKey = new byte[32];
        private static byte[] _authKey = new byte[32];

        /// <summary>
        /// Holds the last challenge from CreateChallengeData, and VerifyChallengeData checks only
        /// against this value.
        /// </summary>
        private static byte[] _challengeData = null;

        public static EcdhHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EcdhHelper();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Generates a fresh P-256 pair, points the shared agreement at its private key and stores
        /// both encodings. Calling it again replaces the local pair, but a secret already computed
        /// remains until CalculateSecret runs again.
        /// </summary>
        public bool CreateEcdhKeyPair()
        {
            Boolean retVal = false;
            try
            {
                X9ECParameters x9ECParameters = NistNamedCurves.GetByName("P-256");

                ECDomainParameters ecDomainParameters = new ECDomainParameters(x9ECParameters.Curve, x9ECParameters.G, x9ECParameters.N, x9ECParameters.H, x9ECParameters.GetSeed());

                ECKeyPairGenerator ecKeyPairGenerator = new ECKeyPairGenerator();
                ECKeyGenerationParameters ecKeyGenerationParameters = new ECKeyGenerationParameters(ecDomainParameters, new SecureRandom());
                ecKeyPairGenerator.Init(ecKeyGenerationParameters);

                AsymmetricCipherKeyPair asymCipherKeyPair = ecKeyPairGenerator.GenerateKeyPair();

                _ecdhKeyAgree.Init(asymCipherKeyPair.Private);
                _ecdhPubKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(asymCipherKeyPair.Public).GetEncoded();
                _ecdhPriKey = PrivateKeyInfoFactory.CreatePrivateKeyInfo(asymCipherKeyPair.Private).GetEncoded();
                retVal = true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                retVal = false;
            }

            return retVal;
        }

        public byte[] GetPubKey()
        {
            return _ecdhPubKey;
        }

        /// <summary>
        /// Expects an encoded SubjectPublicKeyInfo, the same form GetPubKey returns. Null is logged
        /// and returns false. Bytes that PublicKeyFactory cannot parse end in the catch with false,
        /// and the earlier remote key stays in place.
        /// </summary>
        public bool SetRemotePubKey(byte[] sRemotePubKey)
        {
            Boolean retVal = false;

            try
            {
                if(sRemotePubKey != null)
                {
                    _ecdhRemotePubKey = PublicKeyFactory.CreateKey(sRemotePubKey);
                    retVal = true;
                }
                else
                {
                    LogManager.Instance.Write("RemotePubKey is null");
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Returns a public key in the same encoded form GetPubKey produces, so its output can be
        /// passed to SetRemotePubKey.
        /// </summary>
        public byte[] CreateRemotePubKeyForTesting()
        {
            X9ECParameters x9ECParameters = NistNamedCurves.GetByName("P-256");

            ECDomainParameters ecDomainParameters = new ECDomainParameters(x9ECParameters.Curve, x9ECParameters.G, x9ECParameters.N, x9ECParameters.H, x9ECParameters.GetSeed());
            byte[] privateKeyData = new byte[32];
            byte[] xData = new byte[32];
            byte[] yData = new byte[33];

            FpCurve fpCurve = (FpCurve)x9ECParameters.Curve;
            var qX = new FpFieldElement(fpCurve.Q, new BigInteger(xData));
            var qY = new FpFieldElement(fpCurve.Q, new BigInteger(yData));
            var ecPointWithBouncyCastle = new FpPoint(x9ECParameters.Curve, qX, qY);
            ECPublicKeyParameters remotePublicKeyParam = new ECPublicKeyParameters("ECDH", ecPointWithBouncyCastle, SecObjectIdentifiers.SecP256r1);
            ECPrivateKeyParameters remotePrivateKeyParam = new ECPrivateKeyParameters(new BigInteger(privateKeyData), ecDomainParameters);

            ECDHBasicAgreement remoteKeyAgree = new ECDHBasicAgreement();
            remoteKeyAgree.Init(remotePrivateKeyParam);

            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(remotePublicKeyParam).GetEncoded();
        }

        public bool CalculateSecret()
        {
            bool retVal = false;

            try
            {
                // Needs CreateEcdhKeyPair and SetRemotePubKey to have run first. On an exception
                // the previous secret is kept and false is returned.
                _ecdhCalculatedSecret = _ecdhKeyAgree.CalculateAgreement(_ecdhRemotePubKey);
                retVal = true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                retVal = false;
            }

            return retVal;
        }

        public bool CreateDeviceKeyAndAuthKeyForCDF()
        {
            bool retVal = false;
            byte[] pDevAuthKey = null;
            IBuffer buffSecret = null;
            IBuffer buffDevAuthKey = null;
            try
            {
                // A zero sign means the secret still has its initial zero value, so
                // CalculateSecret has not yet succeeded.
                if(_ecdhCalculatedSecret == null || _ecdhCalculatedSecret.SignValue == 0)
                {
                    LogManager.Instance.Write("Error : Secret is null");
                    retVal = false;
                }
                else
                {
                    buffSecret = CryptographicBuffer.CreateFromByteArray(GetSecret());
                    HashAlgorithmProvider hashAlgorithmProvider =
                        HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512);
                    // SHA-512 yields 64 bytes: bytes 0-31 become the device key and bytes 32-63
                    // become the auth key.
                    buffDevAuthKey = hashAlgorithmProvider.HashData(buffSecret);

                    // Guards the two 32-byte copies below, which rely on the hash being exactly 64
                    // bytes long.
                    if (buffDevAuthKey.Length != hashAlgorithmProvider.HashLength)
                    {
                        LogManager.Instance.Write("Error : Hash failed");
                        retVal = false;
                    }
                    else
                    {
                        CryptographicBuffer.CopyToByteArray(buffDevAuthKey, out pDevAuthKey);
                        Array.Copy(pDevAuthKey, 0, _deviceKey, 0, 32);
                        Array.Copy(pDevAuthKey, 32, _authKey, 0, 32);
                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                retVal = false;
            }

            return retVal;
        }

        public byte[] GetDeviceKeyForCDF()
        {
            return _deviceKey;
        }

        public byte[] GetAuthKeyForCDF() 
        {
            return _authKey;
        }

        public string CreateUserPIN()
        {
            // Reads the secret bytes as a big-endian signed integer, keeps the low 32 bits through
            // mod 2^32, then takes the remainder modulo one million. For example, 4294967301
            // becomes 5 after the first step and "5" at the end. The text has no leading zeros, so
            // the PIN can be shorter than six digits.
            BigInteger bigInteger = new BigInteger(GetSecret());
            BigInteger result = bigInteger.Mod(BigInteger.Two.Pow(32));
            return result.Mod(BigInteger.Ten.Pow(6)).ToString(10);
        } 

        public byte[] CreateChallengeData()
        {
            byte[] random = null;
            // Takes 32 random bytes from the system generator. A later call replaces the challenge
            // that the next verification uses.
            CryptographicBuffer.CopyToByteArray(CryptographicBuffer.GenerateRandom(32), out random);
            _challengeData = random;
            return random;
        }

        public bool VerifyChallengeData(byte[] response)
        {
            bool retVal = false;
            byte[] hash = null;
            // Computes HMAC-SHA256 over the stored challenge, keyed with the secret bytes, so both
            // CreateChallengeData and a computed secret must come first.
            IBuffer key =  CryptographicBuffer.CreateFromByteArray(GetSecret());
            IBuffer data = CryptographicBuffer.CreateFromByteArray(_challengeData);
            MacAlgorithmProvider hmacalgorithm =
                    MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256);

            CryptographicKey mackey = hmacalgorithm.CreateKey(key);
            IBuffer mac = CryptographicEngine.Sign(mackey, data);

            CryptographicBuffer.CopyToByteArray(mac, out hash);

            // Matches only when response holds exactly the same 32 MAC bytes in the same order.
            if(hash.SequenceEqual(response))
            {
                retVal = true;
            }
            else
            {
                retVal = false;
            } 

            return retVal;
        }
    }
}
