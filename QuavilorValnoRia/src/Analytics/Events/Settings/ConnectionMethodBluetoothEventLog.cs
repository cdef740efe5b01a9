/*
 * Settings choice menu event with fixed id 9038, sent under screen id SF_PC_109 with no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ConnectionMethodBluetoothEventLog : SettingsChoiceMenuEventLog
    {
        private const string ConnectionMethodBluetoothEventId = "9038";

        public ConnectionMethodBluetoothEventLog() : base(ConnectionMethodBluetoothEventId)
        {

        }
    }
}
