/*
 * Describes an alarm for data contract serialization, binding four string properties and one bool
 * to the member names in their DataMember attributes.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Notification.DataContracts
{
    [DataContract()]
    public class AlarmDataContract
    {
        [DataMember(Name = "sName")]
        public string Name { get; set; }

        [DataMember(Name = "sTime")]
        public string Time { get; set; }

        /// <summary>
        /// Date is read from and written to the "sAlertTime" member.
        /// </summary>
        [DataMember(Name = "sAlertTime")]
        public string Date { get; set; }

        [DataMember(Name = "sAlarmStatus")]
        public string Status { get; set; }

        [DataMember(Name = "bSzActive")]
        public bool IsSnoozeEnabed { get; set; }
    }
}
