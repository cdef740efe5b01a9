using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Quavilor.Foundation.Diagnostics;
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using System.Linq;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// ECDH Helper
    /// </summary>
    internal class EcdhHelper
    {
        #region Local Variable
        /// <summary>
        /// Singleton instance.
        /// </summary>
        static private EcdhHelper _instance = null;

        /// <summary>
        /// ECDH
        /// </summary>
        static private ECDHBasicAgreement _ecdhKeyAgree = new ECDHBasicAgreement();
        /// <summary>
        /// All key-agreement state is static, so every caller shares one pairing session at a time.
        /// </summary>
        static private byte[] _ecdhPriKey = null;
        static private byte[] _ecdhPubKey = null;
        static private AsymmetricKeyParameter _ecdhRemotePubKey = null;
        /// <summary>
        /// Stays Zero until CalculateSecret succeeds; the PIN and keys are then derived from a zero
        /// secret.
        /// </summary>
        static private BigInteger _ecdhCalculatedSecret = BigInteger.Zero;

        /// <summary>
        /// DeviceKey for CDF
        /// </summary>
        static private byte[] _deviceKey = new byte[32];

        /// <summary>
        /// AuthKey for CDF
        /// </summary>
        static private byte[] _authKey = new byte[32];     // For Create Auth Key

        /// <summary>
        /// Challenge data
        /// </summary>
        static private byte[] _challengeData = null;

        /// <summary>
        /// DeviceType for P/W distinction
        /// </summary>
        static private int _deviceType = (int)DeviceType.PC;
        #endregion

        #region Property
        /// <summary>
        /// Instance
        /// </summary>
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
        #endregion

        #region Public Method

        /// <summary>
        /// Create keypair for ECDH.
        /// </summary>
        /// <returns>True or False</returns>
        public bool CreateEcdhKeyPair()
        {
            bool ret = false;

            try
            {
                X9ECParameters curveParam = NistNamedCurves.GetByName("P-256");
                ECDomainParameters domainParameter = new ECDomainParameters(curveParam.Curve, curveParam.G, curveParam.N, curveParam.H, curveParam.GetSeed());

                ECKeyPairGenerator pairGenerator = new ECKeyPairGenerator();
                pairGenerator.Init(new ECKeyGenerationParameters(domainParameter, new SecureRandom()));
                AsymmetricCipherKeyPair pair = pairGenerator.GenerateKeyPair();

                // The agreement object is set up with the new private key, so a new key pair
                // replaces the one used in earlier calculations.
                _ecdhKeyAgree.Init(pair.Private);
                // The public key is DER-encoded as SubjectPublicKeyInfo, which is the form
                // PublicKeyFactory.CreateKey reads on the other side.
                _ecdhPubKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo((ECPublicKeyParameters)pair.Public).GetEncoded();
                _ecdhPriKey = PrivateKeyInfoFactory.CreatePrivateKeyInfo((ECPrivateKeyParameters)pair.Private).GetEncoded();

                ret = true;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Return my public key for ECDH.
        /// </summary>
        /// <returns>My public Key</returns>
        public byte[] GetPubKey()
        {
            return _ecdhPubKey;
        }

        /// <summary>
        /// Set the DeviceType for P/W distinction
        /// </summary>
        public void SetDeviceType(int deviceType)
        {
            _deviceType = deviceType;
        }

        /// <summary>
        /// Set the remote's public key to calculate the secret for ECDH
        /// </summary>
        /// <param name="sRemotePubKey">Public key of remote device</param>
        /// <returns>True or False</returns>
        public bool SetRemotePubKey(byte[] sRemotePubKey)
        {
            bool ret = false;

            try
            {
                if (sRemotePubKey != null)
                {
                    // The remote key must be DER SubjectPublicKeyInfo; bad input is caught below
                    // and returns false.
                    _ecdhRemotePubKey = PublicKeyFactory.CreateKey(sRemotePubKey);
                    ret = true;
                }
                else
                {
                    LogManager.Instance.Write("RemotePubKey is null");

                    ret = false;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Return created public key with fixed private key for test.
        /// </summary>
        /// <returns>Encoded public key</returns>
        public byte[] CreateRemotePubKeyForTesting()
        {
            X9ECParameters curveParam = NistNamedCurves.GetByName("P-256");
            ECDomainParameters domainParameter = new ECDomainParameters(curveParam.Curve, curveParam.G, curveParam.N, curveParam.H, curveParam.GetSeed());

            byte[] prk = new byte[32];
            byte[] pkx = new byte[32];
            byte[] pky = new byte[33];

            global::Org.BouncyCastle.Math.EC.FpCurve bCurve = (global::Org.BouncyCastle.Math.EC.FpCurve)curveParam.Curve; // for openssl type
            ECFieldElement x = new FpFieldElement(bCurve.Q, new BigInteger(pkx));
            ECFieldElement y = new FpFieldElement(bCurve.Q, new BigInteger(pky));
            global::Org.BouncyCastle.Math.EC.ECPoint q = new FpPoint(curveParam.Curve, x, y);

            ECPublicKeyParameters publicKeyParam = new ECPublicKeyParameters("ECDH", q, SecObjectIdentifiers.SecP256r1);
            ECPrivateKeyParameters testPairPriKey = new ECPrivateKeyParameters(new BigInteger(prk), domainParameter);

            ECDHBasicAgreement internalKeyAgree = new ECDHBasicAgreement();
            internalKeyAgree.Init(testPairPriKey);

            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKeyParam).GetEncoded();
        }

        /// <summary>
        /// Calculate the secret by using remote's public key.
        /// </summary>
        /// <returns>True or False</returns>
        public bool CalculateSecret()
        {
            bool ret = false;

            try
            {
                // Needs CreateEcdhKeyPair and SetRemotePubKey to have run first, otherwise the
                // agreement throws and this returns false.
                _ecdhCalculatedSecret = _ecdhKeyAgree.CalculateAgreement(_ecdhRemotePubKey);
                ret = true;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Return the secret to test ECDH.
        /// </summary>
        /// <returns>Secret values</returns>
        public byte[] GetSecret()
        {
            // BigInteger.ToByteArray is signed big-endian: a P-256 secret whose top bit is set
            // gets a leading 0x00 and is 33 bytes long.
            byte[] secret = _ecdhCalculatedSecret.ToByteArray();

            // For PC devices the signed form is returned as is, so its length can be 32, 33 or
            // shorter.
            if (_deviceType == (int)(DeviceType.PC))
            {
                return secret;
            }

            byte[] trimmedSecret = new byte[32];

            // For other devices a 33-byte result loses its sign byte, giving 32 bytes. A shorter
            // secret is left unpadded, so the two sides must agree on that.
            if (secret.Length == 33)
            {
                Array.Copy(secret, 1, trimmedSecret, 0, trimmedSecret.Length);

                return trimmedSecret;
            }

            return secret;
        }

        /// <summary>
        /// Create the device key and auth key for CDF
        /// </summary>
        /// <returns>True or False</returns>
        public bool CreateDeviceKeyAndAuthKeyForCDF()
        {
            bool ret = false;

            byte[] hashValue = null;
            IBuffer bufSecret = null;
            IBuffer bufHashedValue = null;

            try
            {
                // _ecdhCalculatedSecret starts as Zero, not null, so this branch does not catch a
                // secret that was never calculated.
                if (_ecdhCalculatedSecret == null)
                {
                    LogManager.Instance.Write("Error : Secret is null");

                    ret = false;
                }
                else
                {
                    bufSecret = CryptographicBuffer.CreateFromByteArray(GetSecret());

                    HashAlgorithmProvider provider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512);
                    bufHashedValue = provider.HashData(bufSecret);
                    // SHA-512 gives 64 bytes, which are split into two 32-byte keys below.
                    if (bufHashedValue.Length != provider.HashLength)
                    {
                        LogManager.Instance.Write("Error : Hash failed");

                        ret = false;
                    }
                    else
                    {
                        CryptographicBuffer.CopyToByteArray(bufHashedValue, out hashValue);
                        Array.Copy(hashValue, 0, _deviceKey, 0, 32);     // 32 bytes for device key
                        Array.Copy(hashValue, 32, _authKey, 0, 32);      // 32 bytes for auth key

                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Return DeviceKey for CDF
        /// </summary>
        /// <returns>Device Key</returns>
        public byte[] GetDeviceKeyForCDF()
        {
            // Returns the shared static array itself, so a later derivation overwrites what the
            // caller is holding.
            return _deviceKey;
        }

        /// <summary>
        /// Return AuthKey for CDF
        /// </summary>
        /// <returns>Auth Key</returns>
        public byte[] GetAuthKeyForCDF()
        {
            return _authKey;
        }

        /// <summary>
        /// Create user PIN
        /// User PIN = (secret % 2**32) % 10**6
        /// </summary>
        /// <returns>User PIN</returns>
        public string CreateUserPIN()
        {
            // Use secret as BigInteger
            BigInteger bigInte = new BigInteger(this.GetSecret());
    
            // Calculate 2 ** 32
            BigInteger biTwo = BigInteger.Two.Pow(32);

            // secret % (2 ** 32)
            BigInteger biRemainder = bigInte.Mod(biTwo);

            // Calculate 10 ** 6
            BigInteger bi6 = BigInteger.Ten.Pow(6);

            // Result modulus
            BigInteger biPinCode = biRemainder.Mod(bi6);

            return biPinCode.ToString(10);
        }

        /// <summary>
        /// Create challenge data sent to remote device.
        /// Remote device response with authkey and challenge data.
        /// </summary>
        /// <returns>Challenge data</returns>
        public byte[] CreateChallengeData()
        {
            byte[] challengeData = null;

            // Every call replaces the stored challenge, so only the most recent challenge can be
            // verified.
            CryptographicBuffer.CopyToByteArray(CryptographicBuffer.GenerateRandom(32), out challengeData);

            _challengeData = challengeData;

            return challengeData;
        }

        /// <summary>
        /// Verify Challenge data
        /// </summary>
        /// <param name="response">Response data</param>
        /// <returns>True or False</returns>
        public bool VerifyChallengeData(byte[] response)    // Response is Challenge ACK
        {
            bool ret = false;
            byte[] hashedData = null;
            // The HMAC key is the raw ECDH secret from GetSecret, not the derived auth key, so the
            // remote side has to trim the secret the same way.
            IBuffer signKey = CryptographicBuffer.CreateFromByteArray(this.GetSecret());
            // CreateChallengeData must be called first, since _challengeData starts as null.
            IBuffer challengeData = CryptographicBuffer.CreateFromByteArray(_challengeData);

            var hmacProv = MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256);
            IBuffer hashkey = hmacProv.CreateKey(signKey);

            IBuffer responseData = CryptographicEngine.Sign(hashkey, challengeData);
            CryptographicBuffer.CopyToByteArray(responseData, out hashedData);

            // The reply must be exactly the 32-byte HMAC-SHA256 of the challenge. SequenceEqual
            // stops at the first byte that differs.
            if (hashedData.SequenceEqual(response))
            {
                ret = true;
            }
            else
            {
                ret = false;
            }

            return ret;
        }
        #endregion
    }
}
