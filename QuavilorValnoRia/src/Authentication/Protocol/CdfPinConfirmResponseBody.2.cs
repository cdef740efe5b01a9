/*
 * Response body whose constructor deserializes the JSON into a temporary instance and copies the
 * single PIN confirmation result from it.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Diagnostics;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class CdfPinConfirmResponseBody {
    #region DataContract

    [DataMember(Name = "confirmPinResult")]
    public ConfirmPinResultType ConfirmPinResult { get; set; }

    #endregion

    #region Constructor

    public CdfPinConfirmResponseBody(string body) {
      var response = JsonDataSerializer.Deserialize<CdfPinConfirmResponseBody>(body);

      ConfirmPinResult = response.ConfirmPinResult;
    }

    #endregion
  }
}
