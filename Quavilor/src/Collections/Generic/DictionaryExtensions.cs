using System.Collections.Generic;

namespace Quavilor.Collections.Generic
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value stored under the key, or empty text when the key is absent.
        /// </summary>
        public static string GetStringValueOrEmptyFromStringKey(this Dictionary<string, string> dictionary, string key)
        {
            string value;
            return dictionary.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
