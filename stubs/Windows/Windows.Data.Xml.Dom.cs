// Stand-in for the Windows Runtime namespace Windows.Data.Xml.Dom (XML documents over System.Xml).
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal global::System.Xml.XmlDocument Document { get; } = new global::System.Xml.XmlDocument();

        public XmlElement DocumentElement => Document.DocumentElement == null ? null : new XmlElement(Document.DocumentElement);

        public void LoadXml(string xml) => Document.LoadXml(xml);
    }

    public sealed class XmlElement
    {
        private readonly global::System.Xml.XmlElement _element;

        internal XmlElement(global::System.Xml.XmlElement element)
        {
            _element = element;
        }

        /// <summary>The attribute's value, or the empty string when it is missing.</summary>
        public string GetAttribute(string attributeName) => _element.GetAttribute(attributeName);
    }
}
