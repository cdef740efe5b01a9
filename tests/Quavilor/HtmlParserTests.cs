using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Quavilor.Network;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    /// <summary>
    /// Shares a collection with the other tests that change QUAVILOR_APPDATA, so xUnit never runs
    /// them in parallel.
    /// </summary>
    [Collection("ApplicationData")]
    public class HtmlParserTests : IDisposable
    {
        private static readonly byte[] Picture = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, int> _requests = new ConcurrentDictionary<string, int>();
        private readonly string _site;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "quavilor-html-" + Guid.NewGuid().ToString("N"));
        private readonly string _appData = Environment.GetEnvironmentVariable("QUAVILOR_APPDATA");

        public HtmlParserTests()
        {
            // Binding to port 0 lets the system pick a free loopback port, and the probe is
            // stopped so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _site = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(_site + "/");
            _listener.Start();
            Task.Run(Serve);
            // Thumbnails are written under this folder, which is why the image test reads the
            // stored file from _folder.
            Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", _folder);
        }

        public void Dispose()
        {
            _listener.Close();
            Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", _appData);
            Directory.Delete(_folder, true);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                string path = context.Request.Url.AbsolutePath;
                // Counts hits per path so a test can check how many times a page was fetched.
                _requests.AddOrUpdate(path, 1, (k, n) => n + 1);
                byte[] body;
                if (path == "/page")
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    body = Encoding.UTF8.GetBytes("<html lang=\"ko\"><head><title>Loopback &amp; page</title>"
                        + "<meta name=\"description\" content=\"A page served by the test\">"
                        + "<meta property=\"og:image\" content=\"" + _site + "/pic.png\"></head><body>hi</body></html>");
                }
                else if (path == "/latin")
                {
                    context.Response.ContentType = "text/html";
                    // The bytes are ISO-8859-1 but the header names no charset, so only the meta
                    // tag tells the parser how to read the é.
                    body = Encoding.GetEncoding("iso-8859-1").GetBytes("<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=iso-8859-1\">"
                        + "<title>Caf\u00e9</title></head></html>");
                }
                else
                {
                    context.Response.ContentType = "image/png";
                    body = Picture;
                }
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        [Fact]
        public async Task LoadUrlInformation_ReadsTheServedPage_AndStoresItsImageAsTheThumbnail()
        {
            Guid id = Guid.NewGuid();

            UrlInformation info = await HtmlParser.LoadUrlInformation(_site + "/page", id);

            Assert.Equal("Loopback & page", info.Title);
            Assert.Equal("A page served by the test", info.Description);
            Assert.Equal("ko", info.Language);
            Assert.Equal(_site + "/pic.png", info.ImageUrl);
            // The stored name joins the host, the id and a _thumb suffix, keeping the image's
            // extension.
            Assert.Equal("127.0.0.1_" + id + "_thumb.png", info.ImageFileName);
            Assert.Equal(Picture, File.ReadAllBytes(Path.Combine(_folder, info.ImageFileName)));
        }

        [Fact]
        public async Task LoadUrlInformation_FetchesThePageAgainInTheCharsetItsMarkupDeclares()
        {
            UrlInformation info = await HtmlParser.LoadUrlInformation(_site + "/latin", Guid.Empty, false, true);

            Assert.Equal("Caf\u00e9", info.Title);
            // Two requests: the first read finds the declared charset, and the second fetch
            // decodes with it.
            Assert.Equal(2, _requests["/latin"]);
        }
    }
}
