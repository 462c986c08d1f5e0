/*
 * Turns files of an EGovPackage into responses for an embedded browser, addressed by https URLs on
 * one fixed host that map onto package paths through ToUrl and ToPath. Render reads a file's bytes
 * and chooses a path by its extension. XML goes through FindStylesheet and Transform, and falls
 * back to its escaped source with an error note. CSV and TSV are parsed by ParseRows into an HTML
 * table, text files are wrapped in a pre block, and anything else is returned raw with a type from
 * ContentTypeOf. Every HTML result is UTF-8 to match HtmlType, and the package given to the
 * constructor is the only state, shared with PackageResolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;

namespace EGovViewer
{
    // ============================================================
    //  パッケージ内のファイルを、表示用の内容に変換する。
    //
    //  https://egovviewer.invalid/ 以下の URL がパッケージ内のパスに
    //  対応する。鑑（XML）は XSL で HTML にし、CSV・テキストは
    //  HTML のページに組み、それ以外はそのままのバイト列を返す。
    // ============================================================

    sealed class RenderResult
    {
        public byte[] Body { get; }
        public string ContentType { get; }

        public RenderResult(byte[] body, string contentType) { Body = body; ContentType = contentType; }
    }

    sealed class Renderer
    {
        /// <summary>
        /// The host in this URL must stay equal to the one ToPath compares against, which is
        /// written out separately; if they differ, ToPath returns null for every URL and
        /// stylesheets and includes are no longer found.
        /// </summary>
        const string Root = "https://egovviewer.invalid/";
        const string HtmlType = "text/html; charset=utf-8";

        readonly EGovPackage _pkg;

        public Renderer(EGovPackage pkg) { _pkg = pkg; }

        // ----------------------------------------------------------
        // URL とパッケージ内パス
        // ----------------------------------------------------------

        public static string ToUrl(string path) =>
            Root + string.Join("/", EGovPackage.Normalize(path).Split('/').Select(Uri.EscapeDataString));

        /// <summary>パッケージの URL ならパッケージ内パス、それ以外は null。</summary>
        public static string ToPath(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(uri.Host, "egovviewer.invalid", StringComparison.OrdinalIgnoreCase)) return null;
            string path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            // The bare root URL leaves an empty path, which is treated like a foreign URL, so the
            // package is never asked for an empty name.
            return path.Length == 0 ? null : path;
        }

        // ----------------------------------------------------------
        // HTML
        // ----------------------------------------------------------

        public static string Esc(string text) =>
            text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// <summary>
        /// Only the title is escaped here; bodyHtml goes in as it is, so callers must already have
        /// passed its text through Esc.
        /// </summary>
        public static string Page(string title, string bodyHtml) =>
            "<!DOCTYPE html>\n<html lang=\"ja\"><head><meta charset=\"utf-8\"><title>" + Esc(title) + "</title>\n<style>" +
            "body{font-family:\"Yu Gothic UI\",\"Meiryo UI\",\"Noto Sans CJK JP\",sans-serif;margin:1.5em;line-height:1.6}" +
            ".note{color:#666}" +
            "table{border-collapse:collapse}td{border:1px solid #999;padding:2px 6px;white-space:pre-wrap;vertical-align:top}" +
            "pre{white-space:pre-wrap;word-break:break-all}" +
            "</style></head>\n<body>\n" + bodyHtml + "\n</body></html>\n";

        static RenderResult Html(string html) => new RenderResult(Encoding.UTF8.GetBytes(html), HtmlType);

        // ----------------------------------------------------------
        // 描画
        // ----------------------------------------------------------

        /// <summary>パッケージにないパスは null（404 になる）。</summary>
        public RenderResult Render(string path)
        {
            byte[] data = _pkg.Read(path);
            if (data == null) return null;
            string name = Path.GetFileName(path);
            string ext = EGovPackage.Extension(path);
            // The extension is compared against lowercase literals, and any extension not listed
            // falls to the raw-bytes case.
            switch (ext)
            {
                case ".xml":
                    return RenderXml(path, data);
                case ".csv":
                    return Html(Page(name, Table(DecodeText(data), ',')));
                case ".tsv":
                    return Html(Page(name, Table(DecodeText(data), '\t')));
                case ".txt":
                    return TextPage(path, data, "");
                default:
                    // Other files, such as a PDF or image that a page links to, are returned byte
                    // for byte with no conversion.
                    return new RenderResult(data, ContentTypeOf(ext));
            }
        }

        /// <summary>
        /// HTML files from the package are labelled without a charset, unlike the pages built here,
        /// so the browser has to work out their encoding itself.
        /// </summary>
        static string ContentTypeOf(string ext)
        {
            switch (ext)
            {
                case ".pdf": return "application/pdf";
                case ".html":
                case ".htm": return "text/html";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".svg": return "image/svg+xml";
                case ".css": return "text/css";
                case ".xsl": return "text/xsl";
                default: return "application/octet-stream";
            }
        }

        /// <summary>UTF-8 として正しいバイト列（BOM の有無を問わない）は UTF-8、それ以外は Shift_JIS として読む。</summary>
        static string DecodeText(byte[] data)
        {
            // The BOM is skipped so it does not show up as a character. The strict decoder (second
            // argument true) throws on any invalid sequence, and the whole buffer is then read
            // again as code page 932. Pure ASCII decodes the same either way and is taken as
            // UTF-8.
            int bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            try { return new UTF8Encoding(false, true).GetString(data, bom, data.Length - bom); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(932).GetString(data); }
        }

        // ----------------------------------------------------------
        // XML（鑑）
        // ----------------------------------------------------------

        static XmlReaderSettings ReaderSettings() => new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null, // 外部実体は解決しない
        };

        /// <summary>
        /// Picks name="value" or name='value' pairs out of a processing instruction's text; group 2
        /// holds a double-quoted value and group 3 a single-quoted one.
        /// </summary>
        static readonly Regex StylesheetPi = new Regex(@"(\w+)\s*=\s*(?:""([^""]*)""|'([^']*)')");

        /// <summary>
        /// Any exception while finding or applying the stylesheet (bad XML, bad href, failed
        /// include, XSLT error) becomes a note above the source instead of failing the request; a
        /// missing stylesheet gives no note.
        /// </summary>
        RenderResult RenderXml(string path, byte[] data)
        {
            string error = null;
            try
            {
                string xsl = FindStylesheet(path, data);
                if (xsl != null) return Html(Transform(path, data, xsl));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // スタイルシートがない（または失敗した）XML はソースのまま表示する。
            string note = error == null ? "" : "<p class=note>スタイルシートを適用できませんでした: " + Esc(error) + "</p>";
            return TextPage(path, data, note);
        }

        /// <summary>
        /// The decoded text is escaped into a pre block, so XML or markup shows as source rather
        /// than being rendered.
        /// </summary>
        static RenderResult TextPage(string path, byte[] data, string note) =>
            Html(Page(Path.GetFileName(path), note + "<pre>" + Esc(DecodeText(data)) + "</pre>"));

        /// <summary>&lt;?xml-stylesheet type="text/xsl" href="…"?&gt; が指すパッケージ内の
        /// パス（XML のフォルダーからの相対）。なければ null。</summary>
        string FindStylesheet(string path, byte[] data)
        {
            // Only the prolog is read, because the loop stops at the first element; a stylesheet
            // instruction placed after the root start tag is not seen.
            using (var r = XmlReader.Create(new MemoryStream(data), ReaderSettings()))
            {
                while (r.Read() && r.NodeType != XmlNodeType.Element)
                {
                    if (r.NodeType != XmlNodeType.ProcessingInstruction || r.Name != "xml-stylesheet") continue;
                    // Duplicate attribute names make ToDictionary throw, and RenderXml reports
                    // that as a note.
                    var attrs = StylesheetPi.Matches(r.Value).Cast<Match>()
                        .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                    if (!attrs.TryGetValue("type", out var type) || type != "text/xsl" ||
                        !attrs.TryGetValue("href", out var href)) continue;
                    string xsl = ToPath(new Uri(new Uri(ToUrl(path)), href).AbsoluteUri);
                    // Only the first text/xsl instruction counts; if it names a file that is not
                    // in the package, no later instruction is tried and the XML is shown as
                    // source.
                    return xsl != null && _pkg.Contains(xsl) ? xsl : null;
                }
            }
            return null;
        }

        string Transform(string path, byte[] data, string xslPath)
        {
            var xslt = new XslCompiledTransform();
            // document() とスクリプトは使わせず、xsl:include / xsl:import はパッケージ内だけで解決する。
            using (var xr = XmlReader.Create(new MemoryStream(_pkg.Read(xslPath)), ReaderSettings(), ToUrl(xslPath)))
                xslt.Load(xr, new XsltSettings(false, false), new PackageResolver(_pkg));
            // The settings from the stylesheet's xsl:output are cloned so that the encoding can be
            // replaced while the method, indent and other options are kept.
            var ws = xslt.OutputSettings.Clone();
            ws.Encoding = new UTF8Encoding(false); // 出力（meta の charset も）は UTF-8
            using (var ms = new MemoryStream())
            {
                using (var xr = XmlReader.Create(new MemoryStream(data), ReaderSettings(), ToUrl(path)))
                using (var w = XmlWriter.Create(ms, ws))
                    xslt.Transform(xr, w);
                // The writer used UTF-8 without a BOM, so decoding the buffer as UTF-8 gives the
                // output text with no leading mark.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Serves stylesheet includes and imports from the package: each URI goes through ToPath,
        /// and a URI that is not a package URL, or a path the package lacks, throws instead of
        /// being read from elsewhere.
        /// </summary>
        sealed class PackageResolver : XmlUrlResolver
        {
            readonly EGovPackage _pkg;

            public PackageResolver(EGovPackage pkg) { _pkg = pkg; }

            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                string path = ToPath(absoluteUri.AbsoluteUri);
                byte[] data = path == null ? null : _pkg.Read(path);
                // The exception makes loading fail, which RenderXml catches and shows as a note
                // above the XML source.
                if (data == null) throw new IOException("パッケージにないファイルは読み込めません: " + absoluteUri);
                return new MemoryStream(data);
            }
        }

        // ----------------------------------------------------------
        // CSV / TSV
        // ----------------------------------------------------------

        static string Table(string text, char separator)
        {
            // Each parsed row becomes one tr with one escaped td per cell; rows with different
            // cell counts are not padded.
            var sb = new StringBuilder("<table>\n");
            foreach (var row in ParseRows(text, separator))
                sb.Append("<tr>").Append(string.Concat(row.Select(c => "<td>" + Esc(c) + "</td>"))).Append("</tr>\n");
            return sb.Append("</table>").ToString();
        }

        /// <summary>"…" で囲んだ値は区切り文字・改行を含められ、"" は " を表す。</summary>
        static List<List<string>> ParseRows(string text, char separator)
        {
            // The quoted flag is true between an opening quote and its closing quote. For example,
            // a,"b,""c""" CRLF d gives two rows: [a, b,"c"] and [d].
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and skips its partner, and a
                    // single quote ends the quoting. Text after it, like a quote inside an
                    // unquoted cell, stays in the same cell.
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == separator) { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    // CR LF counts as one line end, and a lone CR or LF also ends a row; a blank
                    // line gives a row with one empty cell.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else cell.Append(c);
            }
            // Flushes the last row when the text does not end in a line break. A trailing newline
            // adds no empty row, and empty text gives no rows.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }
    }
}
