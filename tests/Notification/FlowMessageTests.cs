using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class FlowMessageTests
    {
        private static XElement Parse(string json)
        {
            // The data-contract reader turns JSON into XML: each member becomes an element of the
            // same name, so keys can be checked with Element.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(reader);
            }
        }

        [Fact]
        public void Builders_GiveTheKeysThePhoneReads_AndNoEmptyBodyMembers()
        {
            var removeAll = Parse(FlowMessage.ToRemoveAllJsonString());
            Assert.Equal("RecvRemoveNotificationCommand", (string)removeAll.Element("CMD"));
            // BODY must be there even with nothing in it.
            Assert.Empty(removeAll.Element("BODY").Elements());

            var remove = Parse(FlowMessage.ToRemoveJsonString("0|p|1|k"));
            Assert.Equal("0|p|1|k", (string)remove.Element("BODY").Element("notificationData").Element("key"));
            // Only notificationData is in the body; empty members are left out.
            Assert.Single(remove.Element("BODY").Elements());

            var alarm = Parse(FlowMessage.ToRegisterNotificationAlarmJsonString("flow-1", "com.example", true));
            Assert.Equal("RecvRegisterNotificationAlarmCommand", (string)alarm.Element("CMD"));
            var notification = alarm.Element("BODY").Element("notificationData");
            Assert.Equal("flow-1", (string)notification.Element("flowKey"));
            Assert.Equal("com.example", (string)notification.Element("packageName"));
            // The element's text is checked, so a boolean true and the string "true" both pass.
            Assert.Equal("true", (string)notification.Element("isAlarmOff"));

            var hotspot = Parse(FlowMessage.ToHotspotJsonString(true, false));
            Assert.Equal("CheckPassword", (string)hotspot.Element("RESULT"));
            Assert.Equal("11", (string)hotspot.Element("VERSION"));
            // The body is empty, as in the remove-all message.
            Assert.Empty(hotspot.Element("BODY").Elements());
        }

        [Fact]
        public void FlowKeyManager_GivesEachFlowKeyOneTag_AndTheTagBackItsFlowKey()
        {
            var manager = FlowKeyManager.Instance;
            string first = manager.GetTag("flowkey-test-1");
            string second = manager.GetTag("flowkey-test-2");
            Assert.NotEqual(first, second);
            Assert.Equal(first, manager.GetTag("flowkey-test-1"));
            Assert.Equal("flowkey-test-2", manager.GetFlowKey(second));
            // An unknown tag gives an empty string, not null.
            Assert.Equal(string.Empty, manager.GetFlowKey("no-such-tag"));
        }
    }
}
