/*
 * Fetches a web page and pulls link-preview data from its raw HTML: language, title, description,
 * a preview image and a favicon. GetHttpResponse downloads the body as text, choosing the text
 * encoding from the response header or, failing that, from a charset declared in the page.
 * LoadUrlInformation and LoadFavicon split that text on '<' into fragments. They search the
 * fragments with fixed attribute patterns and, for images, save the downloaded file into the app's
 * local folder. Both check for a cached file under a host-and-id name that is under 30 days old
 * before going to the network. GetHtmlFormat reuses LoadUrlInformation to build a clipboard HTML
 * snippet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;
using Quavilor.Foundation.Diagnostics;
using Windows.ApplicationModel.DataTransfer;

namespace Quavilor.Network
{
    /// <summary>
    /// Static-only helper; every member is static, so no instance state is shared between calls.
    /// </summary>
    public class HtmlParser
    {
        /// <summary>
        /// Public marker value that GetHtmlFormat compares UrlInformation fields against, replacing
        /// a match with a default before building the snippet.
        /// </summary>
        public static readonly string NoDataTag = "NoData";
        private static readonly string _languageTag = "lang=";
        private static readonly string _charsetTag = "charset=";
        private static readonly string _contentTag = "content=";
        /// <summary>
        /// Upper bound on the reported Content-Length, 5 × 1024 × 1024 = 5,242,880 bytes; larger
        /// pages are rejected before their body is read.
        /// </summary>
        private static readonly long _maxContentLengthSize = 5 * 1024 * 1024;

        /// <summary>
        /// Html element
        /// default method : <meta propert="{tag}" {attribute}="{value}" />
        /// ex: <img src="{value}" />, src is an attribute -> "<img {attribute}="{value}" />""
        /// exception (eg. favicon) : <link rel="icon" href="{value}" />, { rel } is an attribute, { icon } is a tag -> "<link {attriburte}="{tag}" {attribute2}="{value}" />"
        /// { } : variable
        /// </summary>
        private static readonly List<HtmlElement> _imageSet = new List<HtmlElement> {
            new HtmlElement("property=\"og:image\"", "content="),
            new HtmlElement("property='og:image'", "content="),
            new HtmlElement("name=\"twitter:image\"", "content="),
            new HtmlElement("rel=\"image_src\"", "href="),
            new HtmlElement("name=\"thumbnail\"", "content="),
            new HtmlElement("alt=\"Cover art\"", "src="),
            new HtmlElement("itemprop=\"image\"", "content="),
            new HtmlElement("id=\"landingImage\"", "data-old-hires="),
            new HtmlElement("id=\"landingImage\"", "src="),
            new HtmlElement("hidefocus=\"true\"", "src="),
            new HtmlElement("rel=\"apple-touch-icon\"", "href="),
            new HtmlElement("rel=\"icon\"", "href="),
            new HtmlElement("rel=\"shortcut icon\"", "href="),
            new HtmlElement("id=\"favicon\"", "href="),
            new HtmlElement("img src=", "img src="),
        };

        /// <summary>
        /// Meta patterns tried in list order after the &lt;title&gt; element itself; the first
        /// pattern whose fragment yields a non-empty quoted value wins.
        /// </summary>
        private static readonly List<HtmlElement> _titleSet = new List<HtmlElement> {
            new HtmlElement("name=\"title\"", "content="),
            new HtmlElement("property=\"og:title\"", "content="),
            new HtmlElement("name=\"twitter:title\"", "content="),
        };

        /// <summary>
        /// Description patterns, tried in list order by ExtractHtmlAttributeValue; no fallback
        /// follows, so a page matching none gives an empty description.
        /// </summary>
        private static readonly List<HtmlElement> _descriptionSet = new List<HtmlElement> {
            new HtmlElement("name=\"description\"", "content="),
            new HtmlElement("property=\"og:description\"", "content="),
            new HtmlElement("name=\"twitter:description\"", "content="),
        };


        #region User-Agent

        /// <summary>
        /// Builds the request that every page fetch in this class goes through. The cast to
        /// HttpWebRequest means requestUrl must create an HTTP or HTTPS request. An empty method
        /// leaves the default GET, and GetHttpResponse passes "" here.
        /// </summary>
        public static WebRequest BuildRequest(string requestUrl, string method = "")
        {
            WebRequest request = WebRequest.Create(requestUrl);
            // 차단되지 않은 페이지들 헤더 (User-Agent and Accept are set through HttpWebRequest, which refuses them as plain headers)
            ((HttpWebRequest)request).UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko";
            ((HttpWebRequest)request).Accept = "application/xml,application/xhtml+xml,application/json,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
            // 사용자 언어 - \r\nAccept-Language: ko-KR
            request.Headers[HttpRequestHeader.AcceptLanguage] = Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault();
            // 압축안된 파일(인코딩x 파일) -> 그냥 텍스트 파일 request시 안받고 서버에서 gzip으로 압축시키는 페이지들 때문에
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";

            // Only a non-empty method overrides the default, so "" and the default parameter both
            // mean GET.
            if (!string.IsNullOrEmpty(method))
            {
                // Default : GET, Use HEAD if you only want response header cause performance. response's body is not necessary
                request.Method = method;
            }

            return request;
        }

        /// <summary>
        /// Downloads a page as a string and returns null when the response is not text/html or is
        /// over the size limit. The encoding comes from the Content-Type header's charset when
        /// present. Otherwise the body is read once with StreamReader's default decoding, a charset
        /// is searched for in the markup, and the page is requested a second time to decode it with
        /// that charset. Network and encoding exceptions are not caught here; callers catch them.
        /// </summary>
        private static async Task<HttpResponse> GetHttpResponse(string requestUrl)
        {
            var result = "";
            HttpResponse httpResponse = null;
            using (WebResponse response = await BuildRequest(requestUrl, "").GetResponseAsync())
            {
                // A missing Content-Type fails this check; an unknown length (ContentLength of -1)
                // passes, because only values above the limit are rejected.
                if (IsValidContentType(response.ContentType, response.ContentLength, "text/html"))
                {
                    // Header path, e.g. "text/html; charset=UTF-8": the text after "charset=" is
                    // used directly as the encoding name.
                    if (response.ContentType.Contains(_charsetTag))
                    {
                        #region response's content-type has charset (like "text/html; charset={UTF-8|ISO-8859-1}")
                        // For "text/html; charset=utf-8" this yields "utf-8"; anything following
                        // the charset is trimmed on the next step.
                        string charSet = response.ContentType.Substring(response.ContentType.IndexOf(_charsetTag) + _charsetTag.Length);
                        // Cuts at the first ';' so trailing header parameters are not passed to
                        // Encoding.GetEncoding, e.g. "utf-8;cache-control: private" becomes
                        // "utf-8".
                        if (charSet.Contains(';'))
                        {
                            // charset="utf-8";cache-control: private
                            // -> utf-8";cache-control: private had been used as charset by Encoding. (https://www.t-mobile.com/offer/coronavirus)
                            charSet = charSet.Substring(0, charSet.IndexOf(';'));
                        }
                        var encoding = charSet.ToLower();
                        // The "ms949" name is replaced with "ks_c_5601-1987" before the lookup, so
                        // the Korean code page is requested under that name.
                        if (encoding == "ms949")
                        {
                            // StackOverflow ref (http://stackoverflow.com/questions/5162244/is-it-possible-to-create-a-net-encoding-class-instance-for-korean-windows-949-c)
                            encoding = "ks_c_5601-1987";
                        }

                        Encoding enc = Encoding.GetEncoding(encoding);
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
                        {
                            result = reader.ReadToEnd();
                        }
                        #endregion
                    }
                    else
                    {
                        #region response's content-type doesn't have charset -> have to find charset from response's body
                        // content-type가 없더라도 response.GetResponseStream().ReadToEnd()는 UTF-8로 charset이 돼있어 결과값은 정상적으로 나옴. 그러나 body안에 content-type이 charset=UTF-8이 아닐 수 있으니 고이 처리해줌
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // First read uses StreamReader's default decoding; this text is kept
                            // as the result when no charset is found in the markup.
                            result = reader.ReadToEnd();

                            // Each fragment starts right after a '<', so a meta tag becomes one
                            // fragment such as `meta http-equiv="Content-Type" content="text/html;
                            // charset=euc-kr" /`.
                            var elements = result.Split('<');
                            var contentTypeElement = elements.FirstOrDefault(s => s.Contains("content-type"));
                            if (string.IsNullOrEmpty(contentTypeElement))
                            {
                                contentTypeElement = elements.FirstOrDefault(s => s.Contains(_charsetTag));
                            }

                            // Takes the quoted value after "content=". When no fragment was found
                            // the element is null, GetAttributeValue catches and logs the
                            // resulting exception, and the value is empty, so the first read
                            // stands.
                            var charSet = GetAttributeValue(contentTypeElement, _contentTag);
                            if (!string.IsNullOrEmpty(charSet))
                            {
                                // For "text/html; charset=euc-kr" this leaves "euc-kr"; a value
                                // without "charset=" is passed on whole as the encoding name.
                                if (charSet.Contains(_charsetTag))
                                {
                                    charSet = charSet.Substring(charSet.IndexOf(_charsetTag) + _charsetTag.Length);
                                }
                                // 불필요한 request 2번 나가나 charset="UTF-8 OR ISO-8859-1" 이 지원하는 encoding 인코딩(제대로 표시되는지 테스트 .. ^^;;)을 읽어온 경우에만 발생하니 IE에 적용된 link metadata 수준임 (Windows 팀 방식)
                                if (!string.IsNullOrEmpty(charSet))
                                {
                                    // A second request is needed because the first response stream
                                    // was already consumed by the default-decoding read.
                                    using (WebResponse secondResponse = await BuildRequest(requestUrl, "").GetResponseAsync())
                                    {
                                        var encoding = charSet.ToLower();
                                        if (encoding == "ms949")
                                        {
                                            // StackOverflow ref (http://stackoverflow.com/questions/5162244/is-it-possible-to-create-a-net-encoding-class-instance-for-korean-windows-949-c)
                                            encoding = "ks_c_5601-1987";
                                        }

                                        Encoding enc = Encoding.GetEncoding(encoding);
                                        using (StreamReader secondReader = new StreamReader(secondResponse.GetResponseStream(), enc))
                                        {
                                            result = secondReader.ReadToEnd();
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                    }

                    // Passes the scheme and host of ResponseUri, the address after any redirects,
                    // so relative image and favicon paths are resolved against the page actually
                    // served.
                    httpResponse = new HttpResponse(result, response.ResponseUri.Scheme, response.ResponseUri.Host);
                }
            }
            // Stays null when the content type check failed, which LoadUrlInformation and
            // LoadFavicon treat as "no page".
            return httpResponse;
        }

        private static async Task<bool> IsVaildContentType(string requestUrl, string type)
        {
            try
            {
                using (WebResponse webResponse = await BuildRequest(requestUrl, "HEAD").GetResponseAsync())
                {
                    var contentType = webResponse.ContentType;
                    var contentLength = webResponse.ContentLength;
                    if (string.IsNullOrEmpty(contentType))
                    {
                        return false;
                    }

                    if (contentType.Contains(type) == false || contentLength > _maxContentLengthSize)
                    {
                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("ContentType: " + contentType + ", ContentLength: " + contentLength, "IsVaildContentType");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Exception: " + e.Message, "IsVaildContentType");
                return false;
            }
            return true;
        }

        #region Synchronous
        /// <summary>
        /// Returns true only for a non-empty content type containing validContentType and a length
        /// no greater than 5,242,880; rejections are logged with both values.
        /// </summary>
        private static bool IsValidContentType(string contentType, long contentLength, string validContentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            if (contentType.Contains(validContentType) == false || contentLength > _maxContentLengthSize)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("ContentType: " + contentType + ", ContentLength: " + contentLength, "IsValidContentType");
                return false;
            }

            return true;
        }
        #endregion
        #endregion

        #region Get information from url
        /// <summary>
        /// Downloads sourcePath and writes the bytes to a file named targetName in the app's local
        /// folder, replacing any file of that name. Returns the byte count written, or 0 when the
        /// response is not a success status. LoadUrlInformation and SaveFavicon both use a non-zero
        /// return to mean the image is available. HttpClient exceptions are not caught here.
        /// </summary>
        private static async Task<int> SaveThumbnail(string sourcePath, string targetName)
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Started", "SaveThumbnail");

            int bufferLength = 0;

            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.GetAsync(sourcePath);
                // A non-success status skips file creation entirely, so an existing cached file
                // with that name is left untouched.
                if (response != null && response.IsSuccessStatusCode)
                {
                    byte[] buffer = await response.Content.ReadAsByteArrayAsync();

                    // ReplaceExisting makes a fresh download overwrite the older cached copy that
                    // failed the 30-day check.
                    StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(targetName, CreationCollisionOption.ReplaceExisting);

                    using (IRandomAccessStream writer = await file.OpenAsync(FileAccessMode.ReadWrite))
                    {
                        await writer.WriteAsync(buffer.AsBuffer());
                        await writer.FlushAsync();

                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Buffer length: " + buffer.Length.ToString(), "SaveThumbnail");

                        bufferLength = buffer.Length;
                    }
                }
            }

            // A successful download of an empty body also returns 0, which callers treat the same
            // as a failure.
            return bufferLength;
        }

        /// <summary>
        /// Load url information (meta tag)
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <returns></returns>
        public static async Task<UrlInformation> LoadUrlInformation(string requestUrl, Guid id, bool hasResult = false, bool isForShare = false)
        {
            // Filled in step by step. Null is returned for a bad URL, no connectivity, a fetch
            // exception or a non-HTML page. Any later exception is caught at the end and the
            // partly filled object is returned.
            var urlInfo = new UrlInformation();
            var thumbnailFileName = "";

            try
            {
                try
                {
                    // Normalises the input with the project's URL helper before it is parsed as a
                    // Uri; an exception here or from the Uri constructor returns null.
                    requestUrl = Quavilor.Data.RegularExpression.UrlExpression.GetHttpUrl(requestUrl, true);
                    urlInfo.Url = requestUrl;

                    var requestUri = new Uri(requestUrl);
                    // With Guid.Empty no cache file name is built, so the cache lookup below
                    // throws and is skipped, and GetHtmlFormat relies on this with isForShare set.
                    if (id != Guid.Empty)
                    {
                        thumbnailFileName = string.Format("{0}_{1}_thumb.png", requestUri.Host, id);
                    }
                }
                catch (Exception e)
                {
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("URI Exception : " + e.Message, "LoadUrlInformation");
                    return null;
                }

                // Cache lookup: a missing file throws and is swallowed, so the page is then
                // fetched normally.
                try
                {
                    var file = await ApplicationData.Current.LocalFolder.GetFileAsync(thumbnailFileName);
                    var properties = await file.GetBasicPropertiesAsync();
                    // ItemDate.Date drops the time of day, so a file dated 29 days ago at any hour
                    // still counts as fresh.
                    if (DateTime.Now - properties.ItemDate.Date < TimeSpan.FromDays(30))
                    {
                        urlInfo.ImageFileName = thumbnailFileName;
                        // Only with hasResult does a fresh cached thumbnail end the call early;
                        // otherwise the page is still fetched for title, description and language.
                        if (hasResult)
                        {
                            return urlInfo;
                        }
                    }
                }
                catch (Exception)
                {
                    // nothing to do.. do next processes
                }

                // Offline returns null without attempting the request.
                if (InternetConnectivity.IsInternetConnected() == false)
                {
                    return null;
                }

                // html to element
                HttpResponse response = null;
                try
                {
                    response = await GetHttpResponse(requestUrl);
                }
                catch (Exception e)
                {
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("GetHttpResponse exception : " + e.Message, "LoadUrlInformation");
                    return null;
                }

                if (response != null)
                {
                    // All extraction below works on these '<'-split fragments rather than on a
                    // parsed DOM.
                    var parsedHtml = response.DocumentContent.Split('<');

                    var language = "";
                    // Takes the first fragment containing "lang=", usually the html tag, and reads
                    // its quoted value, e.g. `html lang="ko"` gives "ko".
                    var languageElement = parsedHtml.FirstOrDefault(s => s.Contains(_languageTag));
                    if (!string.IsNullOrEmpty(languageElement))
                    {
                        language = GetAttributeValue(languageElement, _languageTag);
                    }
                    urlInfo.Language = language;

                    // Flow
                    // [START] HTML tag를 파싱
                    // -> [1] SET TITLE, DESCRIPTION

                    var title = WebUtility.HtmlDecode(ExtractHtmlAttributeValue(parsedHtml, _titleSet, UrlInformationType.Title));
                    // Newlines are removed so the title is stored as a single line; the
                    // description gets the same treatment below.
                    if (!string.IsNullOrEmpty(title))
                    {
                        title = WebUtility.HtmlDecode(title);
                        urlInfo.Title = title.Replace("\n", "");
                    }


                    var description = WebUtility.HtmlDecode(ExtractHtmlAttributeValue(parsedHtml, _descriptionSet, UrlInformationType.Description));
                    if (!string.IsNullOrEmpty(description))
                    {
                        description = WebUtility.HtmlDecode(description);
                        urlInfo.Description = description.Replace("\n", "");
                    }

                    // -> [2] SET IMAGE

                    var imagePath = WebUtility.HtmlDecode(ExtractHtmlAttributeValue(parsedHtml, _imageSet, UrlInformationType.Image));
                    // For images ExtractHtmlAttributeValue returns "favicon.ico" as its last
                    // resort, so this branch is taken whenever a page was fetched.
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        // Turns relative or protocol-relative paths into absolute URLs using the
                        // post-redirect scheme and host.
                        imagePath = GetImageUrl(imagePath, response.RedirectUrl.Scheme, response.RedirectUrl.Host);
                        urlInfo.ImageUrl = imagePath;

                        // When isForShare is set only ImageUrl is kept and nothing is written to
                        // disk.
                        if (isForShare == false)
                        {
                            if (await SaveThumbnail(imagePath, thumbnailFileName) != 0)
                            {
                                urlInfo.ImageFileName = thumbnailFileName;
                            }
                        }
                    }

                    Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("URL Information", "LoadUrlInformation");
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ Language: " + urlInfo.Language);
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ ImageUrl: " + urlInfo.ImageUrl);
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ ImageFileName: " + urlInfo.ImageFileName);
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ Title: " + urlInfo.Title);
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ Description: " + urlInfo.Description);
                    Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("  └ Url: " + urlInfo.Url);

                    // [END]
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Exceptions after the early checks are logged, and the partly filled urlInfo is
                // returned instead of null.
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.Message, "LoadUrlInformation");
            }
            return urlInfo;
        }

        private static string GetImageUrl(string imagePath, string protocol, string host)
        {
            string urlResult = string.Empty;

            if (imagePath.StartsWith("//"))
            {
                urlResult = protocol + ":" + imagePath;
            }
            else if (!imagePath.StartsWith("http"))
            {
                urlResult = protocol + "://" + host;
                if (imagePath.StartsWith("/"))
                {
                    urlResult += imagePath;
                }
                else if (urlResult.EndsWith("blogger.com"))
                {
                    // When the host ends with blogger.com, a bare relative path is placed under
                    // "/about/" instead of the root.
                    urlResult += "/about/" + imagePath;
                }
                else
                {
                    urlResult += "/" + imagePath;
                }
            }
            else
            {
                urlResult = Quavilor.Data.RegularExpression.UrlExpression.GetHttpUrl(imagePath, true);
            }
            return urlResult;
        }

        /// <summary>
        /// Returns the first quoted value after attribute in a single fragment, or an empty string
        /// on any failure. The attribute is searched case-insensitively in a lowered copy, but
        /// characters are read from the original so the value keeps its case. Example: element
        /// `meta property="og:title" content="Hi"` with "content=" skips to the first quote after
        /// "content=", starts at 'H' and stops at the next quote, giving "Hi".
        /// </summary>
        private static string GetAttributeValue(string element, string attribute)
        {
            var value = string.Empty;
            try
            {
                // Indexes from the lowered copy are used on the original string, which relies on
                // lowering keeping the string length.
                var lowerCase = element.ToLower();
                var startIndex = -1;
                var endIndex = -1;
                // Either quote character opens or closes the value, so double-quoted text
                // containing an apostrophe ends at the apostrophe.
                for (var i = (lowerCase.IndexOf(attribute) + attribute.Length); i < element.Length; i++)
                {
                    if (element[i] == '"' || element[i] == '\'')
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i + 1;
                        }
                        else
                        {
                            endIndex = i;
                            break;
                        }
                    }
                }
                // With no opening or closing quote found, an index stays -1, Substring throws, and
                // the catch logs it and returns the empty string.
                value = element.Substring(startIndex, endIndex - startIndex);
            }
            catch (Exception e)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("exception: " + e.Message, "GetAttributeValue");
            }

            return value;
        }

        /// <summary>
        /// Finds a value for one information type by trying sources in order. Titles come first
        /// from the &lt;title&gt; element's text. Then each pattern in elementSet is tried in list
        /// order, using the first fragment that contains the pattern case-insensitively. Images
        /// finally fall back to an "abs:src=" attribute on an img fragment and then to
        /// "favicon.ico". Title and description return an empty string when nothing matches.
        /// </summary>
        private static string ExtractHtmlAttributeValue(string[] parsedHtml, List<HtmlElement> elementSet, UrlInformationType tagType)
        {
            var result = string.Empty;

            // Title in Html body (Only title tag)
            if (tagType == UrlInformationType.Title)
            {
                // Fragments start after '<', so "<title>Home</title>" yields the fragment
                // "title>Home" and the text after "title>" is "Home".
                var titleTag = "title>";
                var titleElement = parsedHtml.FirstOrDefault(s => s.ToLower().StartsWith(titleTag));
                if (!string.IsNullOrEmpty(titleElement))
                {
                    result = titleElement.Substring(titleTag.Length);
                }

                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }

            // Title, Description in Html head
            foreach (var element in elementSet)
            {
                // Only the first fragment containing the pattern is checked; if its quoted value
                // is empty the next pattern is tried rather than a later fragment.
                var wantedElement = parsedHtml.FirstOrDefault(s => s.ToLower().Contains(element.Tag.ToLower()));
                if (!string.IsNullOrEmpty(wantedElement))
                {
                    result = GetAttributeValue(wantedElement, element.Attribute);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }

            // Image in Html body (Last resort -> do not have the above)
            if (tagType == UrlInformationType.Image)
            {
                // like <img src="images/bpic_sampleArt.png" alt="비표본">
                var imageTags = parsedHtml.Where(s => s.Contains("img"));
                if (imageTags != null && imageTags.Count() > 0)
                {
                    foreach (var imageTag in imageTags)
                    {
                        // Only img fragments carrying "abs:src=" are used here; a plain src on an
                        // unmatched img fragment is not picked up by this loop.
                        if (imageTag.Contains("abs:src="))
                        {
                            var attribute = "abs:src=";
                            result = GetAttributeValue(imageTag, attribute);
                            if (!string.IsNullOrEmpty(result))
                            {
                                return result;
                            }
                        }
                    }
                }

                result = "favicon.ico";
            }
            return result;
        }
        #endregion

        #region Snippet
        /// <summary>
        /// Builds clipboard HTML for sharing a link. The call to LoadUrlInformation passes
        /// Guid.Empty and isForShare set, so no thumbnail file is read or written. Returns an empty
        /// string when no information could be loaded.
        /// </summary>
        public static async Task<string> GetHtmlFormat(string requestUrl)
        {
            var html = string.Empty;

            var urlInformation = await LoadUrlInformation(requestUrl, Guid.Empty, false, true);
            if (urlInformation != null)
            {
                // Fields equal to NoDataTag fall back to "en" for the language and to empty
                // strings for the rest.
                var language = (urlInformation.Language != HtmlParser.NoDataTag) ? urlInformation.Language : "en";
                var imageUrl = (urlInformation.ImageUrl != HtmlParser.NoDataTag) ? urlInformation.ImageUrl : "";
                var title = (urlInformation.Title != HtmlParser.NoDataTag) ? urlInformation.Title : "";
                var description = (urlInformation.Description != HtmlParser.NoDataTag) ? urlInformation.Description : "";

                // Every inserted value is HTML-encoded, and the CSS braces are doubled so
                // string.Format emits them literally. The placeholders are {0} language, {1} image
                // URL, {2} link to the original requestUrl, {3} title and {4} description.
                // CreateHtmlFormat wraps the markup in the clipboard HTML format.
                return Windows.ApplicationModel.DataTransfer.HtmlFormatHelper.CreateHtmlFormat(string.Format(@"
                   <html dir=""ltr"" lang=""{0}"">
                        <head>
                          <style>
                            .snippet-div {{ width:575px; height:155px; overflow:auto; }}
                            .snippet-images-div {{ float:left; position:relative; width:200px; height:150px; }}
                            .snippet-image-main {{ margin-left:auto; max-width:200px; max-height:150px; }}
                            .snippet-image-secondary {{ display: none; }}
                            .snippet-spacer-div {{ float:left; position:relative; width:10px; height:150px; }}
                            .snippet-info-div {{ float:left; position:relative; width:360px; height:150px; }}
                            .snippet-info-title-div {{ direction:ltr; height:30px; white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }}
                            .snippet-info-URL-div {{ direction:ltr; font:16pt ""Segoe UI""; text-decoration:none; color:#1975D1; }}
                            .snippet-info-description-div {{ padding-top:10px; direction:ltr; font:11pt ""Segoe UI Semilight""; }}
                          </style>
                        </head>
                        <body dir=""ltr"">
                           <div name = ""snippet"" class=""snippet-div"">
                            <!-- OPTIONAL: image(s) and spacer -->
            
                  <div name=""images"" class=""snippet-images-div"">
                    <img class=""snippet-image-main"" width=""200"" src=""{1}""/>
                  </div>

                  <div name=""spacer"" class=""snippet-spacer-div"">
                  </div>



                        <div name=""info"" class=""snippet-info-div"">
                          <!-- Title -->
                          <div name=""title"" class=""snippet-info-title-div"">
                            <a class=""snippet-info-URL-div"" href =""{2}""> {3} </a>
                          </div>

                          <!-- OPTIONAL: description -->
                          <div name=""description"" class=""snippet-info-description-div"">
                            {4}
                          </div>
                        </div>
                      </div>
                    </body>
                  </html>", WebUtility.HtmlEncode(language), WebUtility.HtmlEncode(imageUrl), WebUtility.HtmlEncode(requestUrl), WebUtility.HtmlEncode(title), WebUtility.HtmlEncode(description)));
            }
            return string.Empty;
        }
        #endregion

        #region favicon
        /// <summary>
        /// Returns the local file name of a saved favicon, or an empty string when none could be
        /// stored. A file under 30 days old for this host and id is reused. Otherwise the page is
        /// fetched and icon links are tried in order: apple-touch-icon, shortcut icon in three
        /// fixed casings, then icon. "/favicon.ico" on the redirected host is the fallback, and it
        /// is also tried once from the catch block if an exception happens before that fallback was
        /// attempted.
        /// </summary>
        public static async Task<string> LoadFavicon(string requestUrl, Guid id)
        {
            // These two steps are outside the try, so an invalid URL throws to the caller instead
            // of returning empty.
            requestUrl = Quavilor.Data.RegularExpression.UrlExpression.GetHttpUrl(requestUrl, true);

            var requestUri = new Uri(requestUrl);
            var faviconFileName = string.Format("{0}_{1}_favicon.png", requestUri.Host, id);
            var protocol = requestUri.Scheme + "://" + requestUri.Host;

            try
            {
                var file = await ApplicationData.Current.LocalFolder.GetFileAsync(faviconFileName);
                var properties = await file.GetBasicPropertiesAsync();
                // Same freshness rule as thumbnails: under 30 days by the file's item date,
                // ignoring time of day.
                if (DateTime.Now - properties.ItemDate.Date < TimeSpan.FromDays(30))
                {
                    return faviconFileName;
                }
            }
            catch (Exception)
            {
                // nothing to do.. do next processes
            }

            HttpResponse response = null;
            var hasTriedLowQualityFavicon = false;
            try
            {
                if (InternetConnectivity.IsInternetConnected() == false)
                {
                    return string.Empty;
                }

                response = await GetHttpResponse(requestUrl);
                if (response == null)
                {
                    return string.Empty;
                }
                var parsedHtml = response.DocumentContent.Split('<');

                if (string.IsNullOrEmpty(parsedHtml.FirstOrDefault(s => s.Contains("rel=\"apple-touch-icon") || s.Contains("rel=\"shortcut icon\"") || s.Contains("rel=\"Shortcut Icon\"") || s.Contains("rel=\"SHORTCUT ICON\"") || s.Contains("rel=\"icon\""))))
                {
                    response = await GetHttpResponse(requestUrl);
                }
                // Cases when request url and response url is different
                // -> www.nike.com to http://www.nike.com/us/en_us/
                parsedHtml = response.DocumentContent.Split('<');
                protocol = response.RedirectUrl.Scheme + "://" + response.RedirectUrl.Host;

                var hasFavicon = false;
                var hasFaviconTag = !string.IsNullOrEmpty(parsedHtml.FirstOrDefault(s => s.Contains("rel=\"apple-touch-icon") || s.Contains("rel=\"shortcut icon\"") || s.Contains("rel=\"Shortcut Icon\"") || s.Contains("rel=\"SHORTCUT ICON\"") || s.Contains("rel=\"icon\"")));

                // With no icon link in the page, /favicon.ico is the only candidate, and failing
                // it returns empty without trying anything else.
                if (hasFaviconTag == false)
                {
                    hasTriedLowQualityFavicon = true;
                    // There are platform's lazy development technics at the favicon apart from the platform's settings. Depending on the platform's framework version, it does not apply favicon, so it attaches favicon and uses it as ico file in the same place as /favicon.ico. So if there is no favicon in metatag, attach /favicon.ico to the domain.
                    if (await SaveFavicon(requestUrl, response.RedirectUrl, protocol + "/favicon.ico", faviconFileName, true))
                    {
                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Saved low quality favicon", "LoadFavicon");
                    }
                    else
                    {
                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("No favicon", "LoadFavicon");
                        return string.Empty;
                    }
                }
                else
                {
                    // The apple-touch-icon match is a prefix ("rel=\"apple-touch-icon"), so
                    // variants such as apple-touch-icon-precomposed also match.
                    var appleFavicon = parsedHtml.FirstOrDefault(s => s.Contains("rel=\"apple-touch-icon"));
                    if (!string.IsNullOrEmpty(appleFavicon))
                    {
                        hasFavicon = await SaveFavicon(requestUrl, response.RedirectUrl, appleFavicon, faviconFileName);
                    }

                    // Each later link type is tried only while no earlier one has produced a saved
                    // file.
                    if (hasFavicon == false)
                    {
                        var shortcutIconFavicon = parsedHtml.FirstOrDefault(s => s.Contains("rel=\"shortcut icon\"") || s.Contains("rel=\"Shortcut Icon\"") || s.Contains("rel=\"SHORTCUT ICON\""));
                        if (!string.IsNullOrEmpty(shortcutIconFavicon))
                        {
                            hasFavicon = await SaveFavicon(requestUrl, response.RedirectUrl, shortcutIconFavicon, faviconFileName);
                        }
                    }

                    if (hasFavicon == false)
                    {
                        var iconFavicon = parsedHtml.FirstOrDefault(s => s.Contains("rel=\"icon\""));
                        if (!string.IsNullOrEmpty(iconFavicon))
                        {
                            hasFavicon = await SaveFavicon(requestUrl, response.RedirectUrl, iconFavicon, faviconFileName);
                        }
                    }

                    // All link-based attempts failed, so the root /favicon.ico is tried as the
                    // last step.
                    if (hasFavicon == false)
                    {
                        hasTriedLowQualityFavicon = true;
                        // There are platform's lazy development technics at the favicon apart from the platform's settings. Depending on the platform's framework version, it does not apply favicon, so it attaches favicon and uses it as ico file in the same place as /favicon.ico. So if there is no favicon in metatag, attach /favicon.ico to the domain.
                        if (await SaveFavicon(requestUrl, response.RedirectUrl, protocol + "/favicon.ico", faviconFileName, true))
                        {
                            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Saved low quality favicon", "LoadFavicon");
                        }
                        else
                        {
                            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("No favicon", "LoadFavicon");
                            return string.Empty;
                        }
                    }
                }
                return faviconFileName;
            }                        
            catch (Exception ex)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.Message, "LoadFavicon");
                // The fallback runs only if it was not already attempted and a response was
                // obtained; protocol is the redirected base only if the exception came after it
                // was reassigned.
                if (hasTriedLowQualityFavicon == false)
                {
                    try
                    {
                        // There are platform's lazy development technics at the favicon apart from the platform's settings. Depending on the platform's framework version, it does not apply favicon, so it attaches favicon and uses it as ico file in the same place as /favicon.ico. So if there is no favicon in metatag, attach /favicon.ico to the domain.
                        if (response != null)
                        {
                            if (await SaveFavicon(requestUrl, response.RedirectUrl, protocol + "/favicon.ico", faviconFileName, true))
                            {
                                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Has low quality favicon", "LoadFavicon");
                                return faviconFileName;
                            }
                            else
                            {
                                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("No favicon", "LoadFavicon");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("exception occured when getting low quality favicon", "LoadFavicon");
                        Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(e.Message, "LoadFavicon");
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Resolves a favicon address and saves it under faviconFileName. Normally src is a whole
        /// tag fragment and the href value is read from it; with isLowQuality src is already a URL.
        /// Only URLs ending in .ico, .png, .jpg or .gif are downloaded, so an address with a query
        /// string after the extension is rejected. Returns true only when SaveThumbnail wrote a
        /// non-empty file.
        /// </summary>
        private static async Task<bool> SaveFavicon(string requestUri, Uri uri, string src, string faviconFileName, bool isLowQuality = false)
        {
            string url = src;
            // A failed href read gives an empty string, which fails the extension check below and
            // is logged as not found.
            if (isLowQuality == false)
            {
                url = GetAttributeValue(src, "href");
            }

            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Favicon Url : " + url, "SaveFavicon");
            if (url.EndsWith(".ico")
                || url.EndsWith(".png")
                || url.EndsWith(".jpg")
                || url.EndsWith(".gif"))
            {
                // Only relative or otherwise non-absolute addresses are rebuilt; absolute ones are
                // downloaded as given.
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute) == false)
                {
                    // Splitting the original request URL on '/' gives pieces such as ["http:", "",
                    // "a.com", "x", "y", "page"].
                    var uriFragments = requestUri.Split('/');

                    if (url.StartsWith("../"))
                    {
                        var sum = "";
                        for (int i = 2; i < uriFragments.Length - 2; i++)
                        {
                            sum = sum + uriFragments[i] + "/";
                        }

                        url = url.Substring("../".Length, url.Length - "../".Length);
                        url = uri.Scheme + "://" + sum + url;
                    }
                    else if (url.StartsWith("./"))
                    {
                        var sum = "";
                        for (int i = 2; i < uriFragments.Length - 2; i++)
                        {
                            sum = sum + uriFragments[i] + "/";
                        }

                        url = url.Substring("./".Length, url.Length - "./".Length);
                        url = uri.Scheme + "://" + sum + url;
                    }
                    else if (url.StartsWith("//"))
                    {
                        // Protocol-relative "//cdn.example/icon.png" only needs the scheme
                        // prefixed.
                        url = uri.Scheme + ":" + url;
                    }
                    else
                    {
                        // Any other relative path is placed on the redirected host, adding a '/'
                        // only when the path lacks one.
                        url = uri.Scheme + "://" + uri.Host + (url.StartsWith("/") ? "" : "/") + url;
                    }
                }
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("Completed Favicon Url : " + url, "SaveFavicon");

                // A download that fails or returns an empty body yields 0, so the caller moves on
                // to the next candidate.
                if (await SaveThumbnail(url, faviconFileName) != 0)
                {
                    return true;
                }
            }
            else
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("SaveFavicon Failed. Not found image file from " + url, "SaveFavicon");
            }
            return false;
        }
        #endregion
    }
}
