/*
 * Long-press delete mode event with fixed id 9013, carrying no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class DeleteButtonEventLog : LongPressDeleteModeEventLog
    {
        private const string DeleteButtonEventId = "9013";

        public DeleteButtonEventLog() : base(DeleteButtonEventId)
        {

        }
    }
}
