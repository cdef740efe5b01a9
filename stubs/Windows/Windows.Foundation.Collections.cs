// Stand-in for the Windows Runtime namespace Windows.Foundation.Collections (ValueSet, IPropertySet).
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    /// <summary>A string-keyed set of values, as passed between the app service connections.</summary>
    public sealed class ValueSet : Dictionary<string, object>, IPropertySet
    {
        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
    }
}
