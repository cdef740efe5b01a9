/*
 * Base for events on the new-device selection screen; each subclass's event id is paired with
 * screen id SF_PC_107.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public abstract class SelectNewDevicesToRegisterEventLog : ValnoRiaEventLog
    {
        private const string SelectNewDevicesToRegisterEventScreenId = "SF_PC_107";

        protected SelectNewDevicesToRegisterEventLog(string eventId) : base(eventId, SelectNewDevicesToRegisterEventScreenId)
        {

        }
    }
}
