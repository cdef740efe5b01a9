/*
 * Non-UI event with fixed id 7031; it sets no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public class HotspotDisabledEventLog : NonUIEventLog
    {
        private const string HotspotDisabledEventId = "7031";

        public HotspotDisabledEventLog() : base(HotspotDisabledEventId)
        {

        }
    }
}
