/*
 * Pairs a device MAC string and DeviceType with an RFCommSession; the parameterless constructor
 * leaves Session null for the caller to set.
 */
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;

namespace Quavilor.ValnoRia.Notification.Data
{
    public class NotificationSessionModel
    {
        public RFCommSession Session { get; set; }
        public string Mac { get; set; }
        public DeviceType Type { get; set; }

        public NotificationSessionModel()
        {
        }

        public NotificationSessionModel(string mac, DeviceType type)
        {
            // Every session built here uses the same fixed identifier string.
            Session = new RFCommSession("B0D85563-4A77-495A-AF8D-87FB0FDA9FCF");
            Mac = mac;
            Type = type;
        }
    }
}
