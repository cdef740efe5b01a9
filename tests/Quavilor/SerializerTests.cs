using System.Runtime.Serialization;
using Quavilor.Data.Json;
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

        [Fact]
        public void JsonDataSerializer_RoundTripsADataContractWithItsMemberNames()
        {
            string json = JsonDataSerializer.Serialize(new Sample { Name = "phone", Count = 3 });
            Assert.Contains("\"name\":\"phone\"", json);

            Sample back = JsonDataSerializer.Deserialize<Sample>(json);
            Assert.Equal("phone", back.Name);
            Assert.Equal(3, back.Count);
        }
    }
}
