using Windows.Foundation.Collections;

namespace Quavilor.Foundation.Collections
{
    public static class ValueSetExtensions
    {
        /// <summary>
        /// ValueSetConverter.GetStringOrDefaut called on the value set.
        /// </summary>
        public static string GetStringOrDefault(this ValueSet valueset, string key)
        {
            return ValueSetConverter.GetStringOrDefaut(valueset, key);
        }
    }
}
