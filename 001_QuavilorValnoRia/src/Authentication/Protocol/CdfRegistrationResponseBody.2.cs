using System;
using System.Runtime.Serialization;

using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class CdfRegistrationResponseBody {
    #region DataContract

    [DataMember(Name = "publicKey")]
    public string PublicKey { get; set; }

    [DataMember(Name = "challenge")]
    public string Challenge { get; set; }

    [DataMember(Name = "isQuavilorPassSupported")]
    public bool IsQuavilorPassSupported { get; set; }

    [DataMember(Name = "isLegacyFingerAvailable")]
    public bool IsLegacyFingerAvailable { get; set; }

    [DataMember(Name = "deviceType")]
    public int DeviceType { get; set; }
    
    [DataMember(Name = "companionName")]
    public string CompanionName { get; set; }

    [DataMember(Name = "companionBluetoothAddress")]
    public ulong CompanionBluetoothAddress { get; set; }

    /// <summary>
    /// These defaults hold only when JSON sets the property directly. The string constructor copies
    /// from a deserialized instance, so the field values of that instance decide the result.
    /// </summary>
    [DataMember(Name = "supportedBioAuthType")]
    public SupportedBioAuthType SupportedBioAuthType { get; set; } = SupportedBioAuthType.BIO_AUTH_TYPE_NONE;

    [DataMember(Name = "fingerSensorPosition")]
    public FingerSensorPosition FingerSensorPosition { get; set; } = FingerSensorPosition.SEM_SENSOR_POSITION_HOMEKEY;

    #endregion // Public Field

    #region Property

    /// <summary>
    /// Decodes on every read and throws if PublicKey is null or not valid Base64.
    /// </summary>
    public byte[] PublicKeyBytes {
      get {
        return Convert.FromBase64String(PublicKey);
      }
    }

    public byte[] ChallengeBytes {
      get {
        return Convert.FromBase64String(Challenge);
      }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// All fields are copied from a separately deserialized instance. CompanionBluetoothAddress
    /// must arrive as an unsigned JSON number.
    /// </summary>
    public CdfRegistrationResponseBody(string body) {
      var response                  = JsonDataSerializer.Deserialize<CdfRegistrationResponseBody>(body);

      PublicKey                     = response.PublicKey;
      Challenge                     = response.Challenge;
      IsQuavilorPassSupported        = response.IsQuavilorPassSupported;
      IsLegacyFingerAvailable       = response.IsLegacyFingerAvailable;
      DeviceType                    = response.DeviceType;
      CompanionName                 = response.CompanionName;
      CompanionBluetoothAddress     = response.CompanionBluetoothAddress;
      SupportedBioAuthType          = response.SupportedBioAuthType;
      FingerSensorPosition          = response.FingerSensorPosition;
    }
    
    #endregion
  }
}
