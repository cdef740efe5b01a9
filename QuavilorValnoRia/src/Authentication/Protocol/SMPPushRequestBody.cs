/*
 * Push request body that can carry an FCM section, an SPP section or both. Each Set method
 * replaces its section with a fresh object. ToJson hands the whole object to JsonDataSerializer,
 * so a section that was never set stays null and is omitted from the JSON.
 */
using Quavilor.Data.Json;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class SMPPushRequestBody : IRequestBodyPacket
    {
        [DataMember(Name = "fcm", EmitDefaultValue = false)]
        public SMPFCMRequestData FCM { get; set; }

        [DataMember(Name = "spp", EmitDefaultValue = false)]
        public SMPSPPRequestData SPP { get; set; }

        public SMPPushRequestBody() { }

        /// <summary>
        /// Set FCM data.
        /// </summary>
        public void SetFcmData(string token, FcmPriorityType fcmPriorityType, string deviceId, int timeToLiveSeconds)
        {
            this.FCM = new SMPFCMRequestData();
            this.FCM.Data = new SMPFCMRequestSubData();

            this.FCM.Token = token;
            // Writes the enum member's name in lower case, using culture-sensitive ToLower.
            this.FCM.Priority = fcmPriorityType.ToString().ToLower();
            // The device id goes into the data payload as "appData".
            this.FCM.Data.AppData = deviceId;
            // Passing 0 leaves "time_to_live" out of the JSON entirely.
            this.FCM.TimeToLive = timeToLiveSeconds;
        }

        /// <summary>
        /// Set SPP data.
        /// </summary>
        public void SetSppData(string token, string deviceId, int expiryDateMinutes)
        {
            this.SPP = new SMPSPPRequestData();

            this.SPP.RegistrationID = token;
            this.SPP.AppData = deviceId;
            // The minutes value is stored without conversion; 0 drops "expiryDate" from the JSON.
            this.SPP.ExpiryDate = expiryDateMinutes;
        }

        public string ToJson()
        {
            return JsonDataSerializer.Serialize(this);
        }
    }
}
