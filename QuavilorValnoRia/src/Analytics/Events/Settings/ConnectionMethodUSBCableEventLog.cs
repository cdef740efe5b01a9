/*
 * Settings choice menu event with fixed id 9040, sent under screen id SF_PC_109 with no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ConnectionMethodUSBCableEventLog : SettingsChoiceMenuEventLog
    {
        private const string ConnectionMethodUSBCableEventId = "9040";

        public ConnectionMethodUSBCableEventLog() : base(ConnectionMethodUSBCableEventId)
        {

        }
    }
}
