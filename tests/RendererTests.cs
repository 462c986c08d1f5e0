/*
 * Checks Renderer against packages built from small ZIPs. It covers a cover XML transformed by the
 * stylesheet it names, falling back to escaped source when that stylesheet fails, a quoted
 * Shift_JIS CSV turned into table rows, null for paths that are not in the package, and the
 * mapping between package paths and viewer URLs.
 */
using System.Text;
using Xunit;

namespace EGovViewer.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// Bodies are decoded as UTF-8, matching the content type the renderer reports.
        /// </summary>
        static string Html(RenderResult r) => Encoding.UTF8.GetString(r.Body);

        [Fact]
        public void CoverIsTransformedByTheStylesheetItNames()
        {
            var pkg = TestZip.Load("doc/0001.xml", TestZip.Cover, "doc/style/cover.xsl", TestZip.CoverXsl);

            RenderResult r = new Renderer(pkg).Render("doc/0001.xml");

            Assert.Equal("text/html; charset=utf-8", r.ContentType);
            Assert.Contains("<h1>申請書</h1>", Html(r));
            Assert.Contains("<p>受理しました。</p>", Html(r));
            // CoverXsl asks for Shift_JIS output, yet the returned HTML must declare utf-8 to
            // match its actual bytes.
            Assert.Contains("charset=utf-8", Html(r).ToLowerInvariant());
        }

        [Fact]
        public void XmlWhoseStylesheetFailsIsShownAsSourceWithTheError()
        {
            // A bare stylesheet element with no XSLT namespace cannot be applied, which triggers
            // the fallback.
            var pkg = TestZip.Load("doc/0001.xml", TestZip.Cover, "doc/style/cover.xsl", "<xsl:stylesheet>");

            string html = Html(new Renderer(pkg).Render("doc/0001.xml"));

            Assert.Contains("<p class=note>スタイルシートを適用できませんでした: ", html);
            // The fallback shows the XML source HTML-escaped, so the markup appears as text.
            Assert.Contains("&lt;DOC&gt;&lt;TITLE&gt;申請書&lt;/TITLE&gt;", html);
        }

        [Fact]
        public void ShiftJisCsvKeepsQuotedSeparatorsQuotesAndLineBreaks()
        {
            // Code page 932 is Shift_JIS. The second field of the data row holds a comma, doubled
            // quotes and a CRLF, all inside quotes.
            byte[] csv = Encoding.GetEncoding(932).GetBytes("氏名,備考\r\n山田,\"東京, 2階 \"\"本社\"\"\r\n別館\"\r\n");
            var pkg = TestZip.Load("doc/list.csv", csv);

            string html = Html(new Renderer(pkg).Render("doc/list.csv"));

            Assert.Contains("<tr><td>氏名</td><td>備考</td></tr>", html);
            // Each doubled quote becomes one quote, written as &quot;, and the embedded line break
            // stays inside the cell.
            Assert.Contains("<tr><td>山田</td><td>東京, 2階 &quot;本社&quot;\r\n別館</td></tr>", html);
        }

        [Fact]
        public void PathNotInThePackageGivesNull()
        {
            var pkg = TestZip.Load("doc/a.txt", "a");

            Assert.Null(new Renderer(pkg).Render("doc/b.txt"));
        }

        [Fact]
        public void UrlsRoundTripPackagePathsAndRejectOthers()
        {
            // The space, # and % would break a URL unless escaped. The round trip also shows that
            // ToPath drops any query and fragment.
            string path = "文書 #1/50% 済.xml";

            Assert.Equal(path, Renderer.ToPath(Renderer.ToUrl(path) + "?q=1#top"));
            // A URL on another host maps to null, and so does the viewer's own host root with no
            // path.
            Assert.Null(Renderer.ToPath("https://example.com/文書.xml"));
            Assert.Null(Renderer.ToPath("https://egovviewer.invalid/"));
        }
    }
}
