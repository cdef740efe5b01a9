/*
 * Pairs a device MAC address with an RFCommSession. The string constructor creates that session
 * with a fixed GUID string, while the parameterless one leaves both properties null.
 */
using System;
using Quavilor.ValnoRia.Notification.Managers;
using Quavilor.ValnoRia.Notification.Connection;
namespace Quavilor.ValnoRia.Notification.Data
{
    public class NotificationSessionModel
    {
        public NotificationSessionModel () {}
        public NotificationSessionModel (String mac)
        {
            Session = new RFCommSession ("B0D85563-4A77-495A-AF8D-87FB0FDA9FCF");

            Mac = mac;
        }

        public RFCommSession Session {get; set;}

        public String Mac { get; set; }
    }
}
