/*
 * Settings screen event with fixed id 9029 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class ConnectionMethodEventLog : SettingsEventLog
    {
        private const string ConnectionMethodEventId = "9029";

        public ConnectionMethodEventLog() : base(ConnectionMethodEventId)
        {

        }
    }
}
