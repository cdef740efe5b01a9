namespace Quavilor.Network
{
    /// <summary>
    /// A link preview. A value the page did not give stays HtmlParser.NoDataTag.
    /// </summary>
    public class UrlInformation
    {
        public string Url { get; set; } = HtmlParser.NoDataTag;
        public string ImageFileName { get; set; } = HtmlParser.NoDataTag;
        public string ImageUrl { get; set; } = HtmlParser.NoDataTag;
        public string Language { get; set; } = HtmlParser.NoDataTag;
        public string Title { get; set; } = HtmlParser.NoDataTag;
        public string Description { get; set; } = HtmlParser.NoDataTag;
    }

    public enum UrlInformationType
    {
        Title,
        Description,
        Image
    }

    /// <summary>
    /// A tag to look for in a page (by a text it contains) and the attribute that holds the value.
    /// </summary>
    public class HtmlElement
    {
        public HtmlElement(string tag, string attribute)
        {
            Tag = tag;
            Attribute = attribute;
        }

        public string Tag { get; private set; }
        public string Attribute { get; private set; }
    }
}
