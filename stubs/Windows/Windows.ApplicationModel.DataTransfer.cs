// Stand-in for the Windows Runtime namespace Windows.ApplicationModel.DataTransfer (the HTML clipboard format).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Windows.ApplicationModel.DataTransfer
{
    /// <summary>Builds and reads the HTML clipboard format (a header of byte offsets, then the HTML document).</summary>
    public static class HtmlFormatHelper
    {
        private const string StartMarker = "<!--StartFragment-->";
        private const string EndMarker = "<!--EndFragment-->";
        private const string HeaderFormat = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";

        public static string CreateHtmlFormat(string htmlFragment)
        {
            var prefix = "<!DOCTYPE HTML><HTML><HEAD></HEAD><BODY>" + StartMarker;
            var suffix = EndMarker + "</BODY></HTML>";
            var headerLength = string.Format(CultureInfo.InvariantCulture, HeaderFormat, 0, 0, 0, 0).Length;
            var startHtml = headerLength;
            var startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            var endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment ?? string.Empty);
            var endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
            return string.Format(CultureInfo.InvariantCulture, HeaderFormat, startHtml, endHtml, startFragment, endFragment)
                + prefix + htmlFragment + suffix;
        }

        /// <summary>
        /// The fragment of an HTML-format string (by its header offsets, else between the fragment markers), without
        /// scripts; the empty string when there is none.
        /// </summary>
        public static string GetStaticFragment(string htmlFormat)
        {
            if (string.IsNullOrEmpty(htmlFormat)) return string.Empty;
            string fragment = null;
            var start = Regex.Match(htmlFormat, @"StartFragment:(\d+)");
            var end = Regex.Match(htmlFormat, @"EndFragment:(\d+)");
            if (start.Success && end.Success)
            {
                var bytes = Encoding.UTF8.GetBytes(htmlFormat);
                int from, to;
                if (int.TryParse(start.Groups[1].Value, out from) && int.TryParse(end.Groups[1].Value, out to) && 0 <= from && from <= to && to <= bytes.Length)
                {
                    fragment = Encoding.UTF8.GetString(bytes, from, to - from);
                }
            }
            if (fragment == null)
            {
                var from = htmlFormat.IndexOf(StartMarker);
                var to = htmlFormat.IndexOf(EndMarker);
                if (from < 0 || to < from) return string.Empty;
                fragment = htmlFormat.Substring(from + StartMarker.Length, to - from - StartMarker.Length);
            }
            return Regex.Replace(fragment, @"<script\b[^>]*>.*?</script\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
