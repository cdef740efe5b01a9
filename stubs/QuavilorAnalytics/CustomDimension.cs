// Stand-in for the analytics SDK's CustomDimension entity (QuavilorAnalyticsCommon): the key/value pairs sent with an event.
using System.Collections.Generic;

namespace QuavilorAnalyticsCommon.Domain.Entities
{
    public class CustomDimension
    {
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The entries in the order they were first added.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Data => _entries;

        /// <summary>
        /// Returns this instance, so entries can be chained. A key that is already present gets
        /// the new value in its place.
        /// </summary>
        public CustomDimension AddEntry(string key, string value)
        {
            int index = _entries.FindIndex(x => x.Key == key);
            var entry = new KeyValuePair<string, string>(key, value);
            if (index >= 0)
            {
                _entries[index] = entry;
            }
            else
            {
                _entries.Add(entry);
            }

            return this;
        }
    }
}
