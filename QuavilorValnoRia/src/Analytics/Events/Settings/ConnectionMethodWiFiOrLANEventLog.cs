/*
 * Settings choice menu event with fixed id 9039, sent under screen id SF_PC_109 with no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ConnectionMethodWiFiOrLANEventLog : SettingsChoiceMenuEventLog
    {
        private const string ConnectionMethodWiFiOrLANEventId = "9039";

        public ConnectionMethodWiFiOrLANEventLog() : base(ConnectionMethodWiFiOrLANEventId)
        {

        }
    }
}
