using System.Text.RegularExpressions;

namespace Quavilor.Data.RegularExpression
{
    /// <summary>
    /// Finds web addresses in text.
    /// </summary>
    public static class UrlExpression
    {
        private static readonly Regex _httpUrl = new Regex(
            @"(https?://|www\.)[^\s<>""']+|[a-z0-9][-a-z0-9]*(\.[-a-z0-9]+)*\.[a-z]{2,}(/[^\s<>""']*)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The first address in the text, or the text itself when it holds none. With addScheme, an
        /// address written without a scheme ("www.example.com") gets "http://".
        /// </summary>
        public static string GetHttpUrl(string text, bool addScheme)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            Match match = _httpUrl.Match(text);
            if (!match.Success)
            {
                return text;
            }

            string url = match.Value;
            if (addScheme && !Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase))
            {
                url = "http://" + url;
            }
            return url;
        }
    }
}
