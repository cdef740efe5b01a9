/*
 * Long-press delete mode event with fixed id 9014, holding no event value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.LongPressDeleteMode
{
    public class SelectAllButtonEventLog : LongPressDeleteModeEventLog
    {
        private const string SeletAllButtonEventId = "9014";

        public SelectAllButtonEventLog() : base(SeletAllButtonEventId)
        {

        }
    }
}
