using System;

namespace Quavilor.Network
{
    /// <summary>
    /// A fetched page: its text and the address it came from after redirects.
    /// </summary>
    public class HttpResponse
    {
        public HttpResponse(string documentContent, string scheme, string host)
        {
            DocumentContent = documentContent;
            RedirectUrl = new UriBuilder(scheme, host).Uri;
        }

        public string DocumentContent { get; private set; }
        public Uri RedirectUrl { get; private set; }
    }
}
