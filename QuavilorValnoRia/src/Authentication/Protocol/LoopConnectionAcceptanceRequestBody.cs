/*
 * Request body with a single flag saying whether a loop connection was accepted, serialized by
 * ToJson under its DataMember name.
 */
using Windows.Data.Json;
using System.Runtime.Serialization;

using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class LoopConnectionAcceptanceRequestBody: IRequestBodyPacket {
    #region DataContract

    [DataMember(Name = "isLoopConnectionAccepted")]
    public bool IsLoopConnectionAccepted { get; set; }

    #endregion

    #region Constructor

    public LoopConnectionAcceptanceRequestBody(bool isLoopConnectionAccepted) {
      IsLoopConnectionAccepted = isLoopConnectionAccepted;
    }
    
    #endregion

    #region Public Method

    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      // A boolean JSON value, not a string or number.
      jsonObject.SetNamedValue("isLoopConnectionAccepted", JsonValue.CreateBooleanValue(IsLoopConnectionAccepted));

      return jsonObject.Stringify();
    }

    #endregion
  }
}
