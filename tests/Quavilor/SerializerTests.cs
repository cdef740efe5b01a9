using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Quavilor.Data.Json;
using Quavilor.Data.Xml;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    public class SerializerTests
    {
        [DataContract]
        public class Sample
        {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "count")] public int Count { get; set; }
        }

        [XmlRoot("device")]
        public class XmlSample
        {
            [XmlAttribute("name")] public string Name { get; set; }
            [XmlElement("port")] public int Port { get; set; }
        }

        [Fact]
        public void JsonDataSerializer_RoundTripsADataContractWithItsMemberNames()
        {
            string json = JsonDataSerializer.Serialize(new Sample { Name = "phone", Count = 3 });
            // The DataMember names, not the property names, appear in the JSON.
            Assert.Contains("\"name\":\"phone\"", json);

            Sample back = JsonDataSerializer.Deserialize<Sample>(json);
            Assert.Equal("phone", back.Name);
            Assert.Equal(3, back.Count);
        }

        [Fact]
        public void XmlDataSerializer_GivesOneCachedSerializerPerTypeThatRoundTrips()
        {
            XmlSerializer serializer = XmlDataSerializer.Create(typeof(XmlSample));
            // A second call returns the same instance, so the serializer is cached per type rather
            // than rebuilt.
            Assert.Same(serializer, XmlDataSerializer.Create(typeof(XmlSample)));

            var writer = new StringWriter();
            serializer.Serialize(writer, new XmlSample { Name = "phone", Port = 8080 });
            // XmlAttribute puts name on the device element as an attribute, while port becomes a
            // child element.
            Assert.Contains("name=\"phone\"", writer.ToString());

            // Deserializes through a fresh Create call, which gives back the cached instance.
            var back = (XmlSample)XmlDataSerializer.Create(typeof(XmlSample)).Deserialize(new StringReader(writer.ToString()));
            Assert.Equal("phone", back.Name);
            Assert.Equal(8080, back.Port);
        }
    }
}
