/*
 * Base for registration events; its RegistrationEventId constant, SF_PC_012, is passed as the
 * screen id, not the event id.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Registration
{
    public abstract class RegistrationEventLog : ValnoRiaEventLog
    {
        private const string RegistrationEventId = "SF_PC_012";

        protected RegistrationEventLog(string eventId) : base(eventId, RegistrationEventId)
        {

        }
    }
}
