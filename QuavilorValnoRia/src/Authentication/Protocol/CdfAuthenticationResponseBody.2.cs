/*
 * Parses the body of an authentication response. The constructor deserializes the JSON into a
 * temporary instance and copies its four fields onto this one. The getters then turn the Base64
 * strings back into bytes on each read.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;

using Windows.Storage.Streams;

using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Foundation.Extension;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class CdfAuthenticationResponseBody {
    #region Property

    public IBuffer DkHmacBuffer {
      // Decodes again on every access. A null or malformed DkHmac makes Convert.FromBase64String
      // throw here, and the same holds for SkHmacBuffer.
      get { return Convert.FromBase64String(DkHmac).AsBuffer(); }
    }

    public IBuffer SkHmacBuffer {
      get { return Convert.FromBase64String(SkHmac).AsBuffer(); }
    }

    public byte[] EncryptedSessionKeyBytes {
      get {
        byte[] sessionKey = null;

        // A null or empty key yields null rather than an empty array, so callers must check for
        // null.
        if (!string.IsNullOrEmpty(EncryptedSessionKey)) {
          sessionKey = Convert.FromBase64String(EncryptedSessionKey);
        }
        
        return sessionKey;
      }
    }

    #endregion

    #region DataContract

    [DataMember(Name = "errorCode")]
    public CdfAuthenticationResultType ErrorCode { get; set; }

    [DataMember(Name = "dkHMAC")]
    public string DkHmac { get; set; }

    [DataMember(Name = "skHMAC")]
    public string SkHmac { get; set; }

    [DataMember(Name = "sessionKey")]
    public string EncryptedSessionKey { get; set; }

    #endregion

    #region Constructor

    public CdfAuthenticationResponseBody(string body) {
      // A class constructor cannot replace this, so the deserialized copy's fields are assigned
      // one by one.
      var response  = JsonDataSerializer.Deserialize<CdfAuthenticationResponseBody>(body);

      ErrorCode           = response.ErrorCode;
      DkHmac              = response.DkHmac;
      SkHmac              = response.SkHmac;
      EncryptedSessionKey = response.EncryptedSessionKey;
    }
    
    #endregion
  }
}
