/*
 * Base for long-press delete mode events; subclasses pass an event id and always get screen id
 * SF_PC_101.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public abstract class LongPressDeleteModeEventLog : ValnoRiaEventLog
    {
        private const string LongPressDeleteModeEventScreenId = "SF_PC_101";

        protected LongPressDeleteModeEventLog(string eventId) : base(eventId, LongPressDeleteModeEventScreenId)
        {

        }
    }
}
