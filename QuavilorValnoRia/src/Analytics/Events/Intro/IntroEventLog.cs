/*
 * Base for intro events; each subclass supplies an event id, which is paired with screen id
 * SF_PC_001.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Intro
{
    public abstract class IntroEventLog : ValnoRiaEventLog
    {
        private const string IntroEventScreenId = "SF_PC_001";

        protected IntroEventLog(string eventId) : base(eventId, IntroEventScreenId)
        {
            
        }
    }
}
