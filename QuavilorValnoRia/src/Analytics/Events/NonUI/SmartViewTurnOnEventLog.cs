/*
 * Non-UI event with fixed id 7110 that sets no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class SmartViewTurnOnEventLog : NonUIEventLog
    {
        private const string SmartViewTurnOnEventId = "7110";

        public SmartViewTurnOnEventLog() : base(SmartViewTurnOnEventId)
        {

        }
    }
}
