/*
 * Builds throwaway ZIP packages for the tests, each in its own temp folder. Write fills entries
 * from alternating name and content arguments, and Load passes the result through
 * EGovPackage.Load. The assembly attribute makes the test collections run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EGovViewer.Tests
{
    /// <summary>e-Gov 形式の ZIP をテストごとに作る。</summary>
    static class TestZip
    {
        /// <summary>
        /// The href is relative, so the stylesheet must be stored at doc/style/cover.xsl beside
        /// doc/0001.xml for the transform to find it.
        /// </summary>
        public const string Cover =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<?xml-stylesheet type=\"text/xsl\" href=\"style/cover.xsl\"?>\n" +
            "<DOC><TITLE>申請書</TITLE><BODY>受理しました。</BODY></DOC>";

        public const string CoverXsl =
            "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
            "<xsl:output method=\"html\" encoding=\"Shift_JIS\"/>" +
            "<xsl:template match=\"/\"><html><head><title><xsl:value-of select=\"DOC/TITLE\"/></title></head>" +
            "<body><h1><xsl:value-of select=\"DOC/TITLE\"/></h1><p><xsl:value-of select=\"DOC/BODY\"/></p></body></html>" +
            "</xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Minimal bytes with a PDF header, used to check that attachments are copied unchanged.
        /// </summary>
        public static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%attachment\n%%EOF\n");

        public static string TempDir()
        {
            // A new GUID folder for each call keeps tests from seeing each other's files; the
            // folders are not removed afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "egovviewer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>名前と内容（string は UTF-8、byte[] はそのまま）を交互に並べる。</summary>
        public static string Write(params object[] entries)
        {
            // Every package is named package.zip, which is the name the window title test expects.
            string file = Path.Combine(TempDir(), "package.zip");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // Steps through the arguments in pairs. With no arguments it writes an empty
                // archive, as the batch failure test needs.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // A byte[] is written as is; any other content is cast to string and UTF-8
                    // encoded.
                    byte[] data = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                    using (var s = zip.CreateEntry((string)entries[i]).Open()) s.Write(data, 0, data.Length);
                }
            }
            return file;
        }

        public static EGovPackage Load(params object[] entries) => EGovPackage.Load(Write(entries));
    }
}
