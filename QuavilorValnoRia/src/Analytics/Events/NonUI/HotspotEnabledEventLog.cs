/*
 * Non-UI event with fixed id 7030; it sets no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class HotspotEnabledEventLog : NonUIEventLog
    {
        private const string HotspotEnableEventId = "7030";

        public HotspotEnabledEventLog() : base(HotspotEnableEventId)
        {

        }
    }
}
