/*
 * Carries the data for one authentication request as a packet body. The constructor takes three
 * nonces, an HMAC and an encrypted session key as raw bytes and stores each one as Base64 text.
 * The flags, the unlock method and the Bluetooth address are set afterwards through their
 * properties. ToJson builds the JSON object key by key, using the same names as the DataMember
 * attributes. As an IRequestBodyPacket, its ToJson output becomes the "body" string of a
 * RequestPacket.
 */
using Quavilor.Security.ExchangeActiveSyncProvisioning;
using System;
using System.Runtime.Serialization;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class CdfAuthenticationRequestBody : IRequestBodyPacket
    {
        /// <summary>
        /// Starts as an empty string rather than null, so ToJson writes "" when no caller sets it;
        /// the constructor does not touch this field.
        /// </summary>
        [DataMember(Name = "gearMACAddress")]
        public string GearBluetoothAddress { get; set; } = string.Empty;

        [DataMember(Name = "srvNonce")]
        public string SrvNonce { get; set; }

        [DataMember(Name = "skNonce")]
        public string SkNonce { get; set; }

        [DataMember(Name = "dkNonce")]
        public string DkNonce { get; set; }

        [DataMember(Name = "srvHMAC")]
        public string SrvHmac { get; set; }


        [DataMember(Name = "isEnrollRequest")]
        public bool IsEnrollRequest { get; set; }

        [DataMember(Name = "isForUnlock")]
        public bool IsForUnlock { get; set; }

        [DataMember(Name = "unlockMethod")]
        public int UnlockMethod { get; set; }

        [DataMember(Name = "sessionKey")]
        public string EncryptedSessionKey { get; set; }

        public CdfAuthenticationRequestBody(byte[] srvNonce, byte[] skNonce, byte[] dkNonce, byte[] srvHmac, byte[] encryptedSessionKey)
        {
            // Convert.ToBase64String throws ArgumentNullException for a null array, so all five
            // byte arrays are required. A 16-byte nonce, for example, becomes a 24-character
            // string.
            this.SrvNonce = Convert.ToBase64String(srvNonce);
            this.SkNonce = Convert.ToBase64String(skNonce);
            this.DkNonce = Convert.ToBase64String(dkNonce);
            this.SrvHmac = Convert.ToBase64String(srvHmac);
            this.EncryptedSessionKey = Convert.ToBase64String(encryptedSessionKey);
        }

        /// <summary>
        /// The keys are written by hand, so renaming a DataMember does not change this output; each
        /// key here has to be kept in step with its attribute.
        /// </summary>
        public string ToJson()
        {
            JsonObject json = new JsonObject();

            json.SetNamedValue("srvNonce", JsonValue.CreateStringValue(this.SrvNonce));
            json.SetNamedValue("skNonce", JsonValue.CreateStringValue(this.SkNonce));
            json.SetNamedValue("dkNonce", JsonValue.CreateStringValue(this.DkNonce));
            json.SetNamedValue("srvHMAC", JsonValue.CreateStringValue(this.SrvHmac));
            json.SetNamedValue("isEnrollRequest", JsonValue.CreateBooleanValue(this.IsEnrollRequest));
            json.SetNamedValue("isForUnlock", JsonValue.CreateBooleanValue(this.IsForUnlock));
            // Windows.Data.Json stores numbers as double, so the int is emitted as a JSON number,
            // for example 2.
            json.SetNamedValue("unlockMethod", JsonValue.CreateNumberValue(this.UnlockMethod));
            json.SetNamedValue("gearMACAddress", JsonValue.CreateStringValue(this.GearBluetoothAddress));
            json.SetNamedValue("sessionKey", JsonValue.CreateStringValue(this.EncryptedSessionKey));

            return json.Stringify();
        }
    }
}
