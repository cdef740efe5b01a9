/*
 * Base for pair screen events; subclasses supply an event id, and the screen id is SF_PC_002.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public abstract class PairEventLog : ValnoRiaEventLog
    {
        private const string PairEventScreenId = "SF_PC_002";

        protected PairEventLog(string eventId) : base(eventId, PairEventScreenId)
        {

        }
    }
}
