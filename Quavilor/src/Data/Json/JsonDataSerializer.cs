using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;


namespace Quavilor.Data.Json
{
    /// <summary>
    /// Static helpers that convert between objects and JSON text with DataContractJsonSerializer,
    /// so T must be serializable by that serializer's contract rules.
    /// </summary>
    public sealed class JsonDataSerializer
    {
        /// <summary>
        /// Deserialize the Json string to a class object.
        /// </summary>
        /// <typeparam name="T">Type (Class) to where the deserialized data will be traslated</typeparam>
        /// <param name="jsonString">Serialized (Json) string</param>
        /// <returns>New object from the type T (class)</returns>
        public static T Deserialize<T>(string jsonString) where T : class
        {
            DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));
            // The text is encoded as UTF-8 bytes because the serializer reads from a byte stream.
            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            // The "as" cast gives null rather than throwing when the result is not a T, so callers
            // can get null back.
            T objectResult = dataContractJsonSerializer.ReadObject(memoryStream) as T;
            memoryStream.Dispose();
            return objectResult;
        }

        /// <summary>
        /// Serialize the object into a Json string
        /// </summary>
        /// <typeparam name="T">Type of the object</typeparam>
        /// <param name="value">Object value</param>
        /// <returns>String with the serialized content from the object</returns>
        public static string Serialize<T>(T value) where T : class
        {
            // Holds the text read from the stream; empty only until the read below completes.
            string jsonContent = string.Empty;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));
                dataContractJsonSerializer.WriteObject(memoryStream, value);
                // Writing leaves the position at the end; without rewinding, ReadToEnd would
                // return an empty string.
                memoryStream.Position = 0;
                // The serializer writes UTF-8 by default, which matches the reader's default
                // encoding.
                StreamReader streamReader = new StreamReader(memoryStream);
                jsonContent = streamReader.ReadToEnd();
                memoryStream.Dispose();
                streamReader.Dispose();
            }

            return jsonContent;
        }
    }
}
