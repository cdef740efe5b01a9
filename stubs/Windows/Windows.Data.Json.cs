// Stand-in for the Windows Runtime namespace Windows.Data.Json (building JSON objects and writing them as text).
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        string Stringify();
    }

    internal static class JsonText
    {
        public static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            foreach (var c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            return builder.Append('"').ToString();
        }
    }

    public sealed class JsonValue : IJsonValue
    {
        private readonly string _text;

        private JsonValue(string text)
        {
            _text = text;
        }

        /// <summary>A null string is written as the empty string.</summary>
        public static JsonValue CreateStringValue(string input) => new JsonValue(JsonText.Quote(input));

        public static JsonValue CreateNumberValue(double input)
        {
            if (double.IsNaN(input) || double.IsInfinity(input)) throw new global::System.ArgumentException("The number is not a valid JSON number.");
            return new JsonValue(input.ToString("R", CultureInfo.InvariantCulture));
        }

        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(input ? "true" : "false");

        public string Stringify() => _text;
    }

    /// <summary>An object whose members are written in the order they were first set.</summary>
    public sealed class JsonObject : IJsonValue
    {
        private readonly List<KeyValuePair<string, IJsonValue>> _members = new List<KeyValuePair<string, IJsonValue>>();

        public void SetNamedValue(string name, IJsonValue value)
        {
            var index = _members.FindIndex(m => m.Key == name);
            var member = new KeyValuePair<string, IJsonValue>(name, value);
            if (index >= 0) _members[index] = member;
            else _members.Add(member);
        }

        public string Stringify()
        {
            var builder = new StringBuilder("{");
            for (int i = 0; i < _members.Count; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(JsonText.Quote(_members[i].Key)).Append(':').Append(_members[i].Value?.Stringify() ?? "null");
            }
            return builder.Append('}').ToString();
        }
    }

    public sealed class JsonArray : IJsonValue
    {
        private readonly List<IJsonValue> _items = new List<IJsonValue>();

        public void Add(IJsonValue item) => _items.Add(item);

        public string Stringify()
        {
            var builder = new StringBuilder("[");
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(_items[i]?.Stringify() ?? "null");
            }
            return builder.Append(']').ToString();
        }
    }
}
