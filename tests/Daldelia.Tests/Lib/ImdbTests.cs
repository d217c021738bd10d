/*
 * Checks the IMDb readers against pages served on this machine. Nfo is given a file URI to a
 * stored title page, and its text report is matched piece by piece. Synopsis builds its own
 * imdb.com address, so its request is caught by a one-shot HTTP server set as the process-wide
 * default proxy and restored in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Daldelia.Lib.IMDB;
using Xunit;

namespace Daldelia.Tests.Lib
{
    // Runs apart from the other tests that use the process-wide web proxy (SubtitleProvider.ProviderSiteTests).
    [Collection("DefaultWebProxy")]
    public class ImdbTests
    {
        /// <summary>
        /// A minimal title page in the layout Nfo reads: a title with year, a Genre block and a
        /// Plot block, and a cast table. The assertions expect the trailing 'more' and 'Full
        /// summary' links to be dropped and &amp;amp; to come back as &amp;.
        /// </summary>
        private const string TitlePage =
            "<html><head><title>Carrie (1976)</title></head><body>\n" +
            "<div class=\"info\"><h5>Genre:</h5><div class=\"info-content\"><a href=\"/g/Horror\">Horror</a> | <a href=\"/g/Thriller\">Thriller</a> <a class=\"tn15more\" href=\"/g/\">more</a></div></div>\n" +
            "<div class=\"info\"><h5>Plot:</h5><div class=\"info-content\">A shy girl &amp; her mother. <a href=\"plotsummary\">Full summary</a></div></div>\n" +
            "<h3>Cast</h3><div class=\"info\"><table><tr><td class=\"nm\"><a href=\"/name/nm1/\">Sissy Spacek</a> </td><td class=\"char\"><a href=\"/ch/1\">Carrie White</a> </td></tr></table></div>\n" +
            "</body></html>";

        [Fact]
        public void Nfo_BuildsOverviewCastAndPlotFromAStoredPage()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".html");
            File.WriteAllText(path, TitlePage);
            // Nfo takes a URL, so the temp file is passed as a file URI; the same string is
            // expected back as the report's link.
            var url = new Uri(path).AbsoluteUri;

            var info = new Nfo(url).GetInfo();

            Assert.Contains(" Title..............: Carrie" + Environment.NewLine, info);
            Assert.Contains(" Year...............: 1976", info);
            Assert.Contains(" Genre..............: Horror | Thriller" + Environment.NewLine, info);
            Assert.Contains(" IMDb Link..........: " + url, info);
            Assert.Contains(" Sissy Spacek............ Carrie White", info);
            Assert.Contains(" P L O T" + Environment.NewLine + " A shy girl & her mother.", info);
            Assert.Equal("Carrie", Nfo.GetTitle(url));
            // An address to a file that does not exist makes GetInfo return null.
            Assert.Null(new Nfo(url + ".missing").GetInfo());
        }

        [Fact]
        public void Synopsis_ReadsTheSynopsisBlockOfTheTitlePage()
        {
            // The page is served by a one-shot HTTP proxy on this machine, since Synopsis builds
            // its imdb.com address itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // The listener is bound to port 0, so the system picks a free loopback port, which is
            // read back from LocalEndpoint when the proxy is set.
            listener.Start();
            // Serves exactly one request. It keeps the request line, reads header lines up to the
            // blank line that ends them, then answers with an HTTP/1.0 page whose Content-Length
            // is the byte count of the UTF-8 body. The request line comes back as the task's
            // result.
            var requestLine = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var first = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    var body = Encoding.UTF8.GetBytes("<div id=\"swiki.2.1\">\nCarrie is <a href=\"/n\">teased</a>.<br />At the prom...\n</div>");
                    var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                    return first;
                }
            });
            var proxy = WebRequest.DefaultWebProxy;
            // The true argument bypasses the proxy only for local addresses. imdb.com is not
            // local, so the request reaches the listener and carries the absolute URL in its
            // request line.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", true);
            try
            {
                // The link tag inside the swiki block is expected to drop while its text stays,
                // and <br /> is expected to become a line break.
                var synopsis = Synopsis.Get("http://www.imdb.com/title/tt0074285");

                Assert.Equal("Carrie is teased." + Environment.NewLine + "At the prom...", synopsis);
                // Shows that Synopsis appends /synopsis to the title address it is given.
                Assert.Equal("GET http://www.imdb.com/title/tt0074285/synopsis HTTP/1.1", requestLine.Result);
                // An empty title address gives null.
                Assert.Null(Synopsis.Get(""));
            }
            finally
            {
                // Puts the process-wide proxy back even when an assertion fails, so later tests do
                // not send requests to a stopped listener.
                WebRequest.DefaultWebProxy = proxy;
                listener.Stop();
            }
        }
    }
}
