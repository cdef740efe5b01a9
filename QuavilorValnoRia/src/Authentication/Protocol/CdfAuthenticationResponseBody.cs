/*
 * Parses an authentication response from a JSON string. The constructor deserializes the JSON into
 * a temporary instance and copies its four fields. The helper properties decode Base64 again on
 * every read and do not cache the result.
 */
using Quavilor.Data.Json;
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class CdfAuthenticationResponseBody
    {
        [DataMember(Name = "errorCode")]
        public CdfAuthenticationResultType ErrorCode { get; set; }

        [DataMember(Name = "dkHMAC")]
        public string DkHmac { get; set; }

        /// <summary>
        /// Convert.FromBase64String throws on null or malformed text, so read this only when the
        /// response contained "dkHMAC".
        /// </summary>
        public IBuffer DkHmacBuffer
        {
            get
            {
                return Convert.FromBase64String(this.DkHmac).AsBuffer();
            }
        }

        [DataMember(Name = "skHMAC")]
        public string SkHmac { get; set; }

        /// <summary>
        /// Same decoding and failure rules as DkHmacBuffer, applied to "skHMAC".
        /// </summary>
        public IBuffer SkHmacBuffer
        {
            get
            {
                return Convert.FromBase64String(this.SkHmac).AsBuffer();
            }
        }

        [DataMember(Name = "sessionKey")]
        public string EncryptedSessionKey { get; set; }

        /// <summary>
        /// Unlike the two HMAC buffers, this returns null instead of throwing when "sessionKey" is
        /// absent or empty.
        /// </summary>
        public byte[] EncryptedSessionKeyBytes
        {
            get
            {
                byte[] result = null;

                if (!String.IsNullOrEmpty(this.EncryptedSessionKey))
                {
                    result = Convert.FromBase64String(this.EncryptedSessionKey);
                }

                return result;
            }
        }

        public CdfAuthenticationResponseBody(string body)
        {
            // The result is copied field by field, so any property added to the contract must also
            // be copied below.
            CdfAuthenticationResponseBody data = JsonDataSerializer.Deserialize<CdfAuthenticationResponseBody>(body);

            this.ErrorCode = data.ErrorCode;
            this.DkHmac = data.DkHmac;
            this.SkHmac = data.SkHmac;
            this.EncryptedSessionKey = data.EncryptedSessionKey;
        }
    }
}
