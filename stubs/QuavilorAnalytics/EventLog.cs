// Stand-in for the analytics SDK's EventLog entity (QuavilorAnalyticsCommon): one usage event with its screen, id, value and dimensions.
namespace QuavilorAnalyticsCommon.Domain.Entities
{
    public abstract class EventLog
    {
        public string ScreenName { get; private set; }

        public string EventName { get; private set; }

        public string EventValue { get; private set; }

        /// <summary>
        /// Never null: an event starts with no dimensions.
        /// </summary>
        public CustomDimension CustomDimension { get; private set; } = new CustomDimension();

        protected EventLog(string eventId, string screenId)
        {
            EventName = eventId;
            ScreenName = screenId;
        }

        public void SetEventId(string eventId)
        {
            EventName = eventId;
        }

        public void SetEventValue(string eventValue)
        {
            EventValue = eventValue;
        }

        /// <summary>
        /// Adds the given entries to the event's dimensions; an entry with a key already present
        /// replaces its value.
        /// </summary>
        public void SetCustomDimension(CustomDimension customDimension)
        {
            if (customDimension == null)
            {
                return;
            }

            foreach (var entry in customDimension.Data)
            {
                CustomDimension.AddEntry(entry.Key, entry.Value);
            }
        }
    }
}
