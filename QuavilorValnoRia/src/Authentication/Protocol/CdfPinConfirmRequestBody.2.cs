/*
 * Request body carrying a PIN confirmation result. ToJson sends the enum under the same key as its
 * DataMember name.
 */
using Windows.Data.Json;
using System.Runtime.Serialization;

using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class CdfPinConfirmRequestBody: IRequestBodyPacket {
    #region DataContract

    [DataMember(Name = "confirmPinResult")]
    public ConfirmPinResultType ConfirmPinResult { get; set; }

    #endregion

    #region Constructor

    public CdfPinConfirmRequestBody(ConfirmPinResultType confirmPinResult) {
      ConfirmPinResult = confirmPinResult;
    }

    #endregion

    #region Public Method

    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      // The enum is cast to uint and then widened to a double, so the JSON holds its numeric
      // value, not its name.
      jsonObject.SetNamedValue("confirmPinResult", JsonValue.CreateNumberValue((uint)ConfirmPinResult));

      return jsonObject.Stringify();
    }

    #endregion
  }
}
