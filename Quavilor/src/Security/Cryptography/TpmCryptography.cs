/*
 * Uses the Windows CNG key storage API (NCrypt) with the TPM-backed platform provider, and WMI's
 * Win32_Tpm class, to detect a TPM, to create, probe, use and export named RSA keys, and to check
 * or reset the TPM lockout. Each key method opens its own provider and key handles, releases the
 * key before the provider, and records the native status in LastError, which callers read when the
 * result is data or a bool. Encrypt creates a missing key through IsKeyExists and CreateKey, so
 * Decrypt's pattern has to match the PIN that CreateKey set. Most failures are logged and come
 * back as null, false or a nonzero code.
 */
using Microsoft.Win32.SafeHandles;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Quavilor.Security.Cryptography
{
    /// <summary>
    /// TPM을 연동한 암호화 기능 클래스
    /// </summary>
    public class TpmCryptography
    {
        /// <summary>
        /// RSA Private Key Blob Type 문자열
        /// </summary>
        private const string BCRYPT_RSAPRIVATE_BLOB = "RSAPRIVATEBLOB";

        /// <summary>
        /// TPM Spec Version
        /// </summary>
        private const string BCRYPT_PCP_PLATFORM_TYPE_PROPERTY = "PCP_PLATFORM_TYPE";

        /// <summary>
        /// PIN 문자열
        /// </summary>
        private const string NCRYPT_PIN_PROPERTY = "SmartCardPin";

        /// <summary>
        /// Key Export Password 문자열
        /// </summary>
        private const string NCRYPT_PCP_MIGRATIONPASSWORD_PROPERTY = "PCP_MIGRATIONPASSWORD";

        /// <summary>
        /// Software Provider
        /// </summary>
        private const string MS_PRIMITIVE_PROVIDER = "Microsoft Primitive Provider";

        /// <summary>
        /// TPM Provider
        /// </summary>
        private const string MS_PLATFORM_CRYPTO_PROVIDER = "Microsoft Platform Crypto Provider";

        /// <summary>
        /// 성공을 나타내는 HRESULT 값
        /// </summary>
        private const int S_OK = 0;

        /// <summary>
        /// 기본 생성자
        /// </summary>
        public TpmCryptography() { }

        /// <summary>
        /// LastError에 저장되는 결과값 설명
        /// </summary>
        public int LastError { get; private set; }

        /// <summary>
        /// CryptoService 인스턴스를 생성하는 생성 메서드
        /// </summary>
        /// <returns>CryptoService 인스턴스</returns>
        public static TpmCryptography Create()
        {
            // Same as calling the constructor. The only per-instance state is LastError, which
            // every call overwrites, so it describes only the most recent call.
            return new TpmCryptography();
        }

        /// <summary>
        /// 장치의 TPM 버전정보 획득
        /// </summary>
        /// <returns><see cref="TPM_VERSION"/> 유형의 장치정보</returns>
        public TPM_VERSION GetTPMVersion()
        {
            LogManager.Instance.Write("In");
            // Stays TPM_NONE unless both property reads succeed, so a missing provider, an absent
            // property or an exception all report no TPM.
            TPM_VERSION res = TPM_VERSION.TPM_NONE;
            SafeNCryptProviderHandle hProv = null;
            int cbVersion = 0;
            string Version = string.Empty;
            try
            {
                // The handle check catches an unusable provider even when the status alone does
                // not show it.
                LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                if (hProv != null && hProv.IsInvalid == false)
                {
                    // The first call passes a null buffer so the provider only reports the
                    // property size in cbVersion. That size is then used to allocate the buffer
                    // for the second call.
                    LastError = NCryptNative.NCryptGetProperty(hProv, BCRYPT_PCP_PLATFORM_TYPE_PROPERTY, null, 0, out cbVersion, CngPropertyOptions.None);
                    if (LastError == S_OK && cbVersion > 0)
                    {
                        byte[] pVersion = new byte[cbVersion];
                        Array.Clear(pVersion, 0, pVersion.Length);
                        LastError = NCryptNative.NCryptGetProperty(hProv, BCRYPT_PCP_PLATFORM_TYPE_PROPERTY, pVersion, cbVersion, out cbVersion, CngPropertyOptions.None);
                        if (LastError == S_OK && cbVersion > 0)
                        {
                            // The property bytes are never inspected: any non-empty platform type
                            // value is reported as TPM_20.
                            res = TPM_VERSION.TPM_20;
                        }
                        else
                        {
                            LogManager.Instance.Write("NCryptGetProperty Failed Error = 0x" + LastError.ToString("X"));
                        }
                    }
                    else
                    {
                        LogManager.Instance.Write("NCryptGetProperty Failed Error = 0x" + LastError.ToString("X"));
                    }

                    hProv.Dispose();
                }
                else
                {
                    LogManager.Instance.Write("NCryptOpenStorageProvider Failed Error = 0x" + LastError.ToString("X"));
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                // An exception in any step, including handle disposal, reports no TPM.
                res = TPM_VERSION.TPM_NONE;
            }
            return res;
        }

        /// <summary>
        /// TPM에 특정 이름으로 키를 생성
        /// </summary>
        /// <param name="keyName">키 이름</param>
        /// <param name="pattern">키 사용시 입력해야 하는 패스워드</param>
        /// <param name="isMachineKey">장치 지정 키 여부</param>
        /// <returns>실패시 0이외의 값, 성공시 0을 반환</returns>
        public int CreateKey(string keyName, string pattern, bool isMachineKey = false)
        {
            LogManager.Instance.Write("In");
            // Reset so that the returned status belongs only to this call.
            LastError = S_OK;
            int pattern_length = 0;
            SafeNCryptProviderHandle hProv = null;
            SafeNCryptKeyHandle hKey = null;

            try
            {
                LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                if ((LastError == S_OK) && (hProv != null) && (hProv.IsInvalid == false))
                {
                    // OverwriteExistingKey makes a repeated CreateKey with the same name replace
                    // the stored key, so data encrypted under the old key can no longer be
                    // decrypted with the new one.
                    CngKeyCreationOptions options = CngKeyCreationOptions.OverwriteExistingKey;
                    if (isMachineKey)
                    {
                        // The machine key store is separate from the user store, so IsKeyExists,
                        // Encrypt, Decrypt and ExportKey must be called with the same isMachineKey
                        // flag to find this key.
                        options = options | CngKeyCreationOptions.MachineKey;
                    }

                    // 키 생성
                    LastError = NCryptNative.NCryptCreatePersistedKey(hProv, out hKey, CngAlgorithm.Rsa.ToString(), keyName, 0, options);
                    if ((LastError == S_OK) && (hKey != null) && (hKey.IsInvalid == false))
                    {
                        //It's important to use + 1 and ' * 2' since the output will be considered as Unicode,                        
                        //which is a double byte character and will set a two byte NUL at the end.
                        //If you leave this off, you will get a NTE_BAD_SIGNATURE return from NCryptSignHash.
                        pattern_length = (pattern.Length + 1) * 2;
                        // The PIN is set while the key is not yet finalized. Its byte length
                        // counts UTF-16 code units plus the terminator, e.g. a 4-character pattern
                        // gives (4 + 1) * 2 = 10 bytes. A null pattern throws at pattern.Length,
                        // which the catch turns into -1.
                        LastError = NCryptNative.NCryptSetProperty(hKey, NCRYPT_PIN_PROPERTY, pattern, pattern_length, 0);
                        if (LastError == S_OK)
                        {
                            // Finalizing completes key generation in the provider; if it fails,
                            // that status becomes the method's return value.
                            LastError = NCryptNative.NCryptFinalizeKey(hKey, 0);
                            if (LastError != S_OK)
                            {
                                LogManager.Instance.Write("NCryptFinalizeKey Failed Error = 0x" + LastError.ToString("X"));
                            }
                        }
                        else
                        {
                            LogManager.Instance.Write("NCryptSetProperty Failed Error = 0x" + LastError.ToString("X"));
                        }
                        // The key handle is released before the provider handle it was opened
                        // from. The same order holds in every key method.
                        hKey.Dispose();
                    }
                    else
                    {
                        LogManager.Instance.Write("NCryptCreatePersistedKey Failed Error = 0x" + LastError.ToString("X"));
                    }

                    hProv.Dispose();
                }
                else
                {
                    LogManager.Instance.Write("NCryptOpenStorageProvider Failed Error = 0x" + LastError.ToString("X"));
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                // Exceptions are reported as -1 rather than as a native status.
                LastError = -1;
            }

            // Returns 0 on success, otherwise the status of the first step that failed.
            return LastError;
        }

        /// <summary>
        /// TPM이 Lockout되어있는지 확인
        /// </summary>
        /// <returns>Lockout되어 있으면 True, 정상이면 false</returns>
        public bool IsLockout()
        {
            LogManager.Instance.Write("In");
            bool res = false;

            try
            {
                // WMI path to the TPM class in the security namespace; reading it normally needs
                // administrator rights.
                ManagementClass mc = new ManagementClass("Root\\CIMV2\\Security\\MicrosoftTpm:Win32_Tpm");

                // Only the first TPM instance is used. If there is none, the calls below throw,
                // and the catch leaves res false.
                var em = mc.GetInstances().GetEnumerator();
                em.MoveNext();
                var mo = em.Current as ManagementObject;

                object[] parms = new object[1];
                // InvokeMethod writes the method's out parameter back into parms, which is why the
                // array is read afterwards.
                mo.InvokeMethod("IsReady", parms);

                // Any not-ready state, whatever its cause, is reported as lockout.
                res = (Boolean)parms[0] == false;
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            // An exception gives false, the same result as a TPM that is not locked out.
            return res;
        }

        /// <summary>
        /// TPM Lockout 리셋
        /// </summary>
        public void ResetLockout()
        {
            LogManager.Instance.Write("In");
            try
            {
                ManagementClass mc = new ManagementClass("Root\\CIMV2\\Security\\MicrosoftTpm:Win32_Tpm");

                var em = mc.GetInstances().GetEnumerator();
                em.MoveNext();
                var mo = em.Current as ManagementObject;

                // Failures are only logged; the caller gets no result to tell whether the reset
                // happened.
                mo.InvokeMethod("ResetAuthLockOut", null);
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// TPM에 키가 등록되어 있는 여부를 확인하는 메서드
        /// </summary>
        /// <param name="keyName">키 이름</param>
        /// <param name="isMachineKey">장치 지정 키 여부</param>
        /// <returns>TRUE : 키가 등록되어 있음, FALSE : 키가 등록되어 있지 않음</returns>
        public bool IsKeyExists(string keyName, bool isMachineKey = false)
        {
            LogManager.Instance.Write("In");
            bool res = false;
            // Reset so that LastError reflects only this check.
            LastError = S_OK;
            SafeNCryptProviderHandle hProv = null;
            SafeNCryptKeyHandle hKey = null;
            try
            {
                LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                if ((LastError == S_OK) && (hProv != null) && (hProv.IsInvalid == false))
                {
                    // Silent prevents the provider from showing any UI while the key is opened.
                    CngKeyOpenOptions options = CngKeyOpenOptions.Silent;
                    if (isMachineKey)
                    {
                        options = options | CngKeyOpenOptions.MachineKey;
                    }
                    // Opening the key serves only as an existence test, and the handle is released
                    // at once.
                    LastError = NCryptNative.NCryptOpenKey(hProv, out hKey, keyName, 0, options);
                    if ((LastError == S_OK) && (hKey != null) && (hKey.IsInvalid == false))
                    {
                        res = true;
                        hKey.Dispose();
                    }
                    else
                    {
                        // Any open failure, including a key that does not exist, replaces the
                        // native code with -1, which logs as FFFFFFFF.
                        LastError = -1;
                        LogManager.Instance.Write("NCryptOpenKey Failed Error = 0x" + LastError.ToString("X"));
                    }

                    hProv.Dispose();
                }
                else
                {
                    LogManager.Instance.Write("NCryptOpenStorageProvider Failed Error = 0x" + LastError.ToString("X"));
                }
            }
            catch (System.Exception ex)
            {
                // An exception reports the key as absent, and LastError keeps the status of the
                // last native call.
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return res;
        }


        /// <summary>
        /// TPM를 이용하여 데이터를 암호화
        /// </summary>
        /// <param name="keyName">키 이름</param>        
        /// <param name="data">암호화 할 데이터</param>
        /// <param name="isMachineKey">장치 지정 키 여부</param>
        /// <returns>암호화된 데이터</returns>
        public byte[] Encrypt(string keyName, byte[] data, bool isMachineKey = false)
        {
            LogManager.Instance.Write("In");
            byte[] encryptedData = null;
            LastError = S_OK;
            SafeNCryptProviderHandle hProv = null;
            SafeNCryptKeyHandle hKey = null;
            int pbOutput = 0;

            try
            {
                // 암호화 할 키 유무 확얼 및 생성
                if (!IsKeyExists(keyName, isMachineKey))
                {
                    // A missing key is created with the pattern passed here. Decrypt later sets
                    // its own pattern as the PIN, so it has to pass the same one. If creation
                    // fails, the method returns null and LastError holds CreateKey's status.
                    if (CreateKey(keyName, "", isMachineKey) != S_OK)
                    {
                        // 키 생성 실패
                        return null;
                    }
                }

                // A fresh provider handle is opened because IsKeyExists and CreateKey each
                // released their own.
                LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                if ((LastError == S_OK) && (hProv != null) && (hProv.IsInvalid == false))
                {
                    CngKeyOpenOptions options = CngKeyOpenOptions.Silent;
                    if (isMachineKey)
                    {
                        options = options | CngKeyOpenOptions.MachineKey;
                    }

                    LastError = NCryptNative.NCryptOpenKey(hProv, out hKey, keyName, 0, options);
                    if ((LastError == S_OK) && (hKey != null) && (hKey.IsInvalid == false))
                    {
                        // A null data array throws here, and the catch makes the method return
                        // null.
                        LogManager.Instance.Write(string.Format("NCryptEncryp data size = {0}", data.Length));

                        // A size-only call with a null output buffer returns the ciphertext length
                        // in pbOutput. For PKCS#1 this equals the key modulus size: a 2048-bit key
                        // gives 256 bytes and accepts at most 256 - 11 = 245 input bytes. Larger
                        // input makes this call fail.
                        LastError = NCryptNative.NCryptEncrypt(hKey, data, data.Length, IntPtr.Zero, null, 0, out pbOutput, AsymmetricPaddingMode.Pkcs1);
                        LogManager.Instance.Write(string.Format("NCryptEncrypt cbBlob = {0}", pbOutput));

                        if (LastError == S_OK && pbOutput > 0)
                        {
                            encryptedData = new byte[pbOutput];
                            // If this call fails it is only logged, and the array allocated above
                            // is still what the method returns.
                            LastError = NCryptNative.NCryptEncrypt(hKey, data, data.Length, IntPtr.Zero, encryptedData, pbOutput, out pbOutput, AsymmetricPaddingMode.Pkcs1);
                            if (LastError != S_OK)
                            {
                                LogManager.Instance.Write("NCryptEncrypt Failed Error = 0x" + LastError.ToString("X"));
                            }
                        }
                        else
                        {
                            LogManager.Instance.Write("NCryptEncrypt Failed Error = 0x" + LastError.ToString("X"));
                        }
                        hKey.Dispose();
                    }
                    else
                    {
                        LogManager.Instance.Write("NCryptOpenKey Failed Error = 0x" + LastError.ToString("X"));
                    }
                    hProv.Dispose();
                }
                else
                {
                    LogManager.Instance.Write("NCryptOpenStorageProvider Failed Error = 0x" + LastError.ToString("X"));
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            // Null when the key could not be created or opened, when the size query failed, or
            // when an exception was caught.
            return encryptedData;
        }

        /// <summary>
        /// TPM을 이용하여 데이터를 복호화
        /// </summary>
        /// <param name="keyName">키 이름</param>        
        /// <param name="encryptedData">복호화 할 데이터</param>
        /// <param name="pattern">키 접근기 입력해야 하는 비밀번호</param>
        /// <param name="expectedSize">예상되는 복호화 결과 데이터 크기</param>
        /// <param name="isMachineKey">장치 지정 키 여부</param>
        /// <returns>복호화된 데이터</returns>
        public byte[] Decrypt(string keyName, byte[] encryptedData, string pattern, int expectedSize = 0, bool isMachineKey = false)
        {
            LogManager.Instance.Write("In");
            byte[] decrypteData = null;
            var errorMessage = string.Empty;
            LastError = S_OK;
            SafeNCryptProviderHandle hProv = null;
            SafeNCryptKeyHandle hKey = null;
            int pbOutput = 0;
            int pattern_length = 0;
            // A null or empty key name, or null data, returns null without opening the provider,
            // and LastError stays S_OK.
            if (string.IsNullOrEmpty(keyName) || encryptedData == null)
            {
                errorMessage = "Invalid parameter";
            }
            else
            {
                try
                {
                    LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                    if ((LastError == S_OK) && (hProv != null) && (hProv.IsInvalid == false))
                    {
                        CngKeyOpenOptions options = CngKeyOpenOptions.Silent;
                        if (isMachineKey)
                        {
                            options = options | CngKeyOpenOptions.MachineKey;
                        }

                        LastError = NCryptNative.NCryptOpenKey(hProv, out hKey, keyName, 0, options);
                        if ((LastError == S_OK) && (hKey != null) && (hKey.IsInvalid == false))
                        {
                            //It's important to use + 1 and ' * 2' since the output will be considered as Unicode,                        
                            //which is a double byte character and will set a two byte NUL at the end.
                            //If you leave this off, you will get a NTE_BAD_SIGNATURE return from NCryptSignHash.                    
                            pattern_length = (pattern.Length + 1) * 2;
                            // This PIN has to match the one the key was created with. The length
                            // rule is the same as in CreateKey, and a null pattern throws here,
                            // giving null.
                            LastError = NCryptNative.NCryptSetProperty(hKey, NCRYPT_PIN_PROPERTY, pattern, pattern_length, 0);
                            if (LastError == S_OK)
                            {
                                // With expectedSize 0 the provider is asked for the output size
                                // first. A nonzero value skips that query and is used directly as
                                // the buffer size; a negative value fails the check below,
                                // returning null with LastError still S_OK.
                                if (expectedSize == 0)
                                {
                                    // This size-only call returns an upper bound for the plaintext
                                    // length, e.g. the modulus length. The real length comes back
                                    // from the second call.
                                    LastError = NCryptNative.NCryptDecrypt(hKey, encryptedData, encryptedData.Length, IntPtr.Zero, null, 0, out pbOutput, AsymmetricPaddingMode.Pkcs1);
                                }
                                else
                                {
                                    pbOutput = expectedSize;
                                }

                                // A buffer smaller than the plaintext, for example from too small
                                // an expectedSize, makes the next call fail, and the method
                                // returns null.
                                if (LastError == S_OK && pbOutput > 0)
                                {
                                    decrypteData = new byte[pbOutput];
                                    LastError = NCryptNative.NCryptDecrypt(hKey, encryptedData, encryptedData.Length, IntPtr.Zero, decrypteData, pbOutput, out pbOutput, AsymmetricPaddingMode.Pkcs1);
                                    if (LastError == S_OK && pbOutput < decrypteData.Length)
                                    {
                                        // Trims the buffer to the bytes actually written, e.g. a
                                        // 256-byte buffer holding a 16-byte plaintext is resized
                                        // to 16.
                                        Array.Resize(ref decrypteData, pbOutput);
                                    }
                                    if (LastError != S_OK)
                                    {
                                        // A failed decryption discards the buffer, so callers see
                                        // null and the status in LastError.
                                        decrypteData = null;
                                        LogManager.Instance.Write("NCryptDecrypt Failed Error = 0x" + LastError.ToString("X"));
                                    }
                                }
                                else
                                {
                                    LogManager.Instance.Write("NCryptDecrypt Failed Error = 0x" + LastError.ToString("X"));
                                }
                            }
                            else
                            {
                                LogManager.Instance.Write("NCryptSetProperty Failed Error = 0x" + LastError.ToString("X"));
                            }
                            hKey.Dispose();
                        }
                        else
                        {
                            LogManager.Instance.Write("NCryptOpenKey Failed Error = 0x" + LastError.ToString("X"));
                        }

                        hProv.Dispose();
                    }
                    else
                    {
                        LogManager.Instance.Write("NCryptOpenStorageProvider Failed Error = 0x" + LastError.ToString("X"));
                    }
                }
                catch (System.Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                    errorMessage = ex.Message;
                }
            }
            // Null on invalid arguments, any native failure or an exception.
            return decrypteData;
        }

        /// <summary>
        /// TPM에 등록된 키를 Export
        /// </summary>
        /// <param name="keyName">키 이름</param>        
        /// <param name="password">키 export 패스워드</param>
        /// <param name="isMachineKey">장치 지정 키 여부</param>
        /// <returns>실패시 0이외의 값, 성공시 0을 반환</returns>
        public int ExportKey(string keyName, string password, bool isMachineKey = false)
        {
            var errorMessage = string.Empty;
            LastError = S_OK;
            SafeNCryptProviderHandle hProv = null;
            SafeNCryptKeyHandle hKey = null;
            // Fixed 1024-byte output buffer; an exported blob larger than this makes the export
            // call fail.
            byte[] cbOut = new byte[1024];
            Array.Clear(cbOut, 0, cbOut.Length);
            int cbOutLength = 0;
            string Version = string.Empty;
            int password_length;

            try
            {
                LastError = NCryptNative.NCryptOpenStorageProvider(out hProv, MS_PLATFORM_CRYPTO_PROVIDER, 0);
                if (LastError == S_OK && hProv != null && hProv.IsInvalid == false)
                {
                    CngKeyOpenOptions options = CngKeyOpenOptions.Silent;
                    if (isMachineKey)
                    {
                        options = options | CngKeyOpenOptions.MachineKey;
                    }
                    // Uses the same store selection as CreateKey, so the isMachineKey flag has to
                    // match the one the key was created with.
                    LastError = NCryptNative.NCryptOpenKey(hProv, out hKey, keyName, 0, options);
                    if (LastError == S_OK && hKey != null && hKey.IsInvalid == false)
                    {
                        password_length = (password.Length + 1) * 2;

                        if (LastError == S_OK)
                        {
                            // Asks the provider to write the key as an RSA private key blob into
                            // cbOut, with cbOutLength receiving the number of bytes written. The
                            // call's status becomes the return value.
                            LastError = NCryptNative.NCryptExportKey(hKey, IntPtr.Zero, BCRYPT_RSAPRIVATE_BLOB, IntPtr.Zero, cbOut, cbOut.Length, out cbOutLength, 0);
                        }

                        hKey.Dispose();
                    }
                    hProv.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LastError = -1;
            }
            // Returns 0 on success, -1 on an exception, or the native status of the first failing
            // step. Provider and key open failures are returned without being logged.
            return LastError;
        }
    }
}
