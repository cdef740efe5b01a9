/*
 * Request body with a single boolean saying whether the session is unlocked. ToJson writes it
 * under its DataMember name.
 */
using Windows.Data.Json;
using System.Runtime.Serialization;

using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class SessionStatesRequestBody: IRequestBodyPacket {
    #region DataContract

    [DataMember(Name = "isSessionUnlocked")]
    public bool IsSessionUnlocked { get; set; }

    #endregion

    #region Constructor

    public SessionStatesRequestBody(bool isSessionUnlocked) {
      IsSessionUnlocked = isSessionUnlocked;
    }
    
    #endregion

    #region Public Method

    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      // Sent as a JSON boolean.
      jsonObject.SetNamedValue("isSessionUnlocked", JsonValue.CreateBooleanValue(IsSessionUnlocked));
      
      return jsonObject.Stringify();
    }

    #endregion
  }
}
