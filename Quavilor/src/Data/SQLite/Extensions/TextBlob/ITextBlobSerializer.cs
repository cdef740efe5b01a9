using System;

namespace Quavilor.Data.SQLite.Extensions.TextBlob
{
    /// <summary>
    /// Interface for custom implementation of the Textblob serializer.
    /// </summary>
    public interface ITextBlobSerializer
    {

        string Serialize(object element);

        /// <summary>
        /// Takes the type to rebuild, so one serializer can serve any element type.
        /// </summary>
        object Deserialize(string text, Type type);
    }
}
