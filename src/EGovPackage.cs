/*
 * Reads every file entry of a ZIP archive into memory, keyed by a case-insensitive relative path,
 * and builds a sorted list of the entries that can be viewed. Load decodes entry names, copies
 * each entry's bytes once and records archive order. BuildDocumentList then walks that order,
 * keeps known extensions and labels each item. It parses XML items to detect covers and their
 * titles. Rank orders covers, then documents, then the rest, and archive order breaks ties.
 * Contains and Read look up stored bytes through the same Normalize step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace EGovViewer
{
    // ============================================================
    //  行政手続き オンライン申請システム ZIP (eGov)
    //
    //  ZIP 内のファイルをメモリに読み込み、鑑（表紙）と
    //  添付ファイル（PDF / 画像など）を一覧として索引化する。
    // ============================================================

    sealed class DocItem
    {
        public string Path { get; set; }
        public string Display { get; set; }
        public bool IsCover { get; set; }
        public string Title { get; set; }

        /// <summary>保存時に提案するファイル名（拡張子なし）。
        /// 様式名を持つ鑑なら「鑑_様式名(元の名前)」とする。</summary>
        public string SuggestedName
        {
            get
            {
                // For Path "a/文書.xml" and Title "申請書" this yields "鑑_申請書(文書)". A non-cover, or a
                // cover with an empty title, yields just "文書".
                string name = System.IO.Path.GetFileNameWithoutExtension(Path);
                if (!IsCover || string.IsNullOrEmpty(Title)) return name;
                return "鑑_" + Title + "(" + name + ")";
            }
        }

        public override string ToString() => Display;
    }

    sealed class EGovPackage
    {
        public string ZipPath { get; }
        public IReadOnlyList<DocItem> Documents { get; private set; }

        /// <summary>ZIP 内の全エントリ（正規化済み相対パス）。</summary>
        public IEnumerable<string> AllPaths => _order;

        /// <summary>
        /// Keys compare case-insensitively, so "A.pdf" and "a.pdf" count as one entry, and Load
        /// keeps only the first.
        /// </summary>
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This keeps the stored keys in archive order. BuildDocumentList uses that order as the
        /// tiebreak within a rank.
        /// </summary>
        readonly List<string> _order = new List<string>();

        EGovPackage(string zipPath) { ZipPath = zipPath; }

        public static EGovPackage Load(string zipPath)
        {
            var p = new EGovPackage(zipPath);
            // UTF-8 フラグのないエントリ名は CP932（Shift_JIS）として読む。
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Read, Encoding.GetEncoding(932)))
            {
                foreach (var e in archive.Entries)
                {
                    // Directory entries have an empty Name and carry no data, so they are skipped.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string key = Normalize(e.FullName);
                    if (p._files.ContainsKey(key)) continue; // 重複エントリは先勝ち
                    using (Stream s = e.Open())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        p._files[key] = ms.ToArray();
                    }
                    // The key is added only after its bytes are stored, so every path in _order
                    // can be read from _files.
                    p._order.Add(key);
                }
            }
            // An archive holding only directories ends up here with no entries and fails before
            // Documents is built.
            if (p._order.Count == 0)
                throw new InvalidDataException("ZIP ファイルにファイルが含まれていません。");
            p.Documents = p.BuildDocumentList();
            return p;
        }

        /// <summary>区切りを '/' に揃え、'/' 始まりを許容しない
        /// 相対パスへ正規化する。</summary>
        public static string Normalize(string path) =>
            path.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Normalize turns "\\dir\\a.xml" into "dir/a.xml", so either separator style finds the
        /// same entry.
        /// </summary>
        public bool Contains(string path) => _files.ContainsKey(Normalize(path));

        /// <summary>
        /// Unknown paths return null. Known paths return the stored array itself.
        /// </summary>
        public byte[] Read(string path) =>
            _files.TryGetValue(Normalize(path), out var b) ? b : null;

        /// <summary>
        /// Lowercasing lets ".PDF" match the extension set. A name with no extension gives "",
        /// which matches nothing.
        /// </summary>
        public static string Extension(string path) =>
            Path.GetExtension(path).ToLowerInvariant();

        // ----------------------------------------------------------
        // 「開ける」として一覧表示する拡張子
        // ----------------------------------------------------------
        static readonly HashSet<string> ViewableExtensions = new HashSet<string>
        {
            ".xml", ".pdf", ".csv", ".tsv", ".txt", ".html", ".htm",
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg",
        };

        List<DocItem> BuildDocumentList()
        {
            var items = new List<DocItem>();
            foreach (var p in _order)
            {
                string ext = Extension(p);
                if (!ViewableExtensions.Contains(ext)) continue;
                var item = new DocItem { Path = p, Display = KindLabel(ext) + Path.GetFileName(p) };
                // 鑑（文書.xml）は、中に <TITLE>（様式名）を含む
                // 場合がある。その場合は一覧上の表示とファイル名の提案に
                // 様式名を使う（詳細は DocItem.SuggestedName）。
                if (ext == ".xml")
                {
                    // _files[p] cannot miss here, because every key in _order was stored by Load.
                    string cover = TryGetCoverTitle(_files[p]);
                    if (cover != null)
                    {
                        item.IsCover = true;
                        item.Title = cover;
                        // A cover without a title falls back to its file name, so the list never
                        // shows a bare label.
                        item.Display = "【鑑】" + (cover.Length > 0 ? cover : Path.GetFileName(p));
                    }
                }
                items.Add(item);
            }
            // 並び順の区分ごとに、同じ区分内は格納順
            return items
                .Select((d, i) => (d, i))
                .OrderBy(t => Rank(t.d))
                .ThenBy(t => t.i)
                .Select(t => t.d)
                .ToList();
        }

        static string KindLabel(string ext)
        {
            switch (ext)
            {
                case ".xml":
                case ".html":
                case ".htm":
                    return "【文書】";
                case ".pdf":
                    return "【PDF】";
                case ".csv":
                case ".tsv":
                    return "【CSV】";
                case ".txt":
                    return "【テキスト】";
                // Only extensions from ViewableExtensions reach this method, so the fallback
                // covers the image types.
                default:
                    return "【画像】";
            }
        }

        /// <summary>XML が鑑（ルート要素が DOC）なら、最初の &lt;TITLE&gt; の
        /// 内容を返す（<see cref="DocItem"/> の表示名・保存名に使う）。
        /// 鑑でなければ null を返す。TITLE を持たない鑑は空文字を返す。</summary>
        static string TryGetCoverTitle(byte[] xml)
        {
            try
            {
                var s = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null, // 外部実体は解決しない
                };
                using (var r = XmlReader.Create(new MemoryStream(xml), s))
                {
                    r.MoveToContent();
                    // A root element other than DOC means an ordinary XML file, which keeps its
                    // 【文書】 label.
                    if (r.LocalName != "DOC") return null;
                    while (r.Read())
                    {
                        // The first TITLE found in document order wins, even when it is nested
                        // deep inside DOC.
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "TITLE")
                            return r.ReadElementContentAsString().Trim();
                    }
                    return ""; // 鑑だが様式名を持たない
                }
            }
            catch (XmlException) { return null; }
        }

        /// <summary>一覧の並び順（表紙 → 文書 → それ以外）。</summary>
        internal static int Rank(DocItem d)
        {
            // Example ranks are cover 0, non-cover .xml or .pdf 1, and .png, .csv or .txt 2.
            if (d.IsCover) return 0;
            string ext = Extension(d.Path);
            if (ext == ".xml" || ext == ".pdf" || ext == ".html" || ext == ".htm") return 1;
            return 2;
        }
    }
}
