/*
 * Builds a registration response from a JSON string by deserializing a second instance with
 * JsonDataSerializer and copying each property onto the one being constructed. The DeviceType
 * property declared here is read from and written to the JSON name deviceType.
 */
using System;
using System.Runtime.Serialization;

using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  public sealed partial class CdfRegistrationResponseBody {
    #region DataContract

    [DataMember(Name = "deviceType")]
    public int DeviceType { get; set; }
    
    #endregion // Public Field

    #region Constructor

    /// <summary>
    /// All fields are copied from a separately deserialized instance. CompanionBluetoothAddress
    /// must arrive as an unsigned JSON number.
    /// </summary>
    public CdfRegistrationResponseBody(string body) {
      // No exception is caught here, so a parse failure propagates out of the constructor; if
      // Deserialize returns null, the first copy below throws.
      var response                  = JsonDataSerializer.Deserialize<CdfRegistrationResponseBody>(body);

      PublicKey                     = response.PublicKey;
      Challenge                     = response.Challenge;
      IsQuavilorPassSupported        = response.IsQuavilorPassSupported;
      IsLegacyFingerAvailable       = response.IsLegacyFingerAvailable;
      // A contract property left out of this list keeps its default value on the new instance.
      DeviceType                    = response.DeviceType;
      CompanionName                 = response.CompanionName;
      CompanionBluetoothAddress     = response.CompanionBluetoothAddress;
      SupportedBioAuthType          = response.SupportedBioAuthType;
      FingerSensorPosition          = response.FingerSensorPosition;
    }
    
    #endregion
  }
}
