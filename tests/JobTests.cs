/*
 * Exercises the viewer end to end. Batch tests start the built exe as a child process with PDF
 * options, then check its exit code and the files in the output folder. UI tests build MainForm
 * in-process and pump the message loop until the page has loaded or a dialog has opened, then
 * inspect controls found by type. Command-line errors are checked directly through Options.Parse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace EGovViewer.Tests
{
    public class JobTests
    {
        /// <summary>eGovViewer.exe をプロセスとして実行し、終了コードを返す（Windows 以外は mono で）。</summary>
        static int RunExe(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eGovViewer.exe");
            // Each argument is wrapped in double quotes, so a value containing a space, such as
            // the paper size, reaches the exe as one argument.
            string line = string.Join(" ", args.Select(a => "\"" + a + "\""));
            // On Windows the exe is started directly; elsewhere mono is started with the quoted
            // exe path followed by the same argument line.
            var psi = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(exe, line)
                : new ProcessStartInfo("mono", "\"" + exe + "\" " + line);
            psi.UseShellExecute = false;
            using (var p = Process.Start(psi))
            {
                // A run longer than 60 seconds fails the test instead of blocking it.
                Assert.True(p.WaitForExit(60000), "eGovViewer.exe did not finish");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Direct children are checked first, then each child's subtree in order, and the first
        /// match found is returned; the result is null when nothing matches.
        /// </summary>
        static T Find<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

        static void PumpUntil(Func<bool> done)
        {
            // Waits at most 20 seconds. Application.DoEvents lets the form's queued work, such as
            // navigation and title changes, run on this thread. On timeout it returns silently and
            // leaves the failure to the asserts that follow.
            var until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        [Fact]
        public void BatchWritesOnePdfPerListedDocument()
        {
            // Entries alternate name and content. The two note.txt files in different folders
            // force a name collision in the output folder.
            string zip = TestZip.Write(
                "a/note.txt", "一つ目", "doc/attach.pdf", TestZip.Pdf, "b/note.txt", "二つ目",
                "doc/0001.xml", TestZip.Cover, "doc/style/cover.xsl", TestZip.CoverXsl);
            string outDir = Path.Combine(TestZip.TempDir(), "out");

            Assert.Equal(0, RunExe(zip, "--pdf", "--out", outDir, "--paper", "a4 横"));

            // Sorted ordinally, the list shows that the second note gets a " (2)" suffix, the
            // attachment keeps its name, and the cover's file name is built from its title and the
            // 0001 of its XML name.
            Assert.Equal(new[] { "attach.pdf", "note (2).pdf", "note.pdf", "鑑_申請書(0001).pdf" },
                Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The PDF attachment is copied byte for byte rather than rendered again.
            Assert.Equal(TestZip.Pdf, File.ReadAllBytes(Path.Combine(outDir, "attach.pdf")));
            // 842 by 595 points is A4 in PDF units with the long side across, which shows the
            // paper option reached the output.
            Assert.Contains("/MediaBox [0 0 842 595]", File.ReadAllText(Path.Combine(outDir, "鑑_申請書(0001).pdf")));
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("empty")]
        public void BatchFailsWithExitCodeOneAndNoPdf(string kind)
        {
            // "missing" points at a path that is never created; "empty" is a real ZIP with no
            // entries.
            string zip = kind == "empty" ? TestZip.Write() : Path.Combine(TestZip.TempDir(), "missing.zip");
            string outDir = Path.Combine(TestZip.TempDir(), "out");

            Assert.Equal(1, RunExe(zip, "--pdf", "--out", outDir));

            // Passes if the output folder was never created or holds no files.
            Assert.False(Directory.Exists(outDir) && Directory.EnumerateFiles(outDir).Any());
        }

        [Fact]
        public void StartWithZipListsCoversThenDocumentsThenTheRestAndShowsTheFirst()
        {
            string zip = TestZip.Write(
                "doc/readme.txt", "お知らせ", "doc/attach.pdf", TestZip.Pdf, "doc/info.xml", "<INFO/>",
                "doc/0001.xml", TestZip.Cover, "doc/style/cover.xsl", TestZip.CoverXsl);
            using (var form = new MainForm(Options.Parse(new[] { zip })))
            {
                form.Show();
                var list = Find<ListBox>(form);
                var web = Find<WebView2>(form);
                // Waits until navigation has set Source and the title starts with the cover's
                // title, which shows the first entry was displayed.
                PumpUntil(() => web.Source != null && form.Text.StartsWith("申請書"));

                // The cover comes first and the plain text file last, and the stylesheet is not
                // listed at all.
                Assert.Equal(new[] { "【鑑】申請書", "【PDF】attach.pdf", "【文書】info.xml", "【テキスト】readme.txt" },
                    list.Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal(0, list.SelectedIndex);
                Assert.Equal(Renderer.ToUrl("doc/0001.xml"), web.Source.AbsoluteUri);
                Assert.Equal("申請書 - package.zip - eGovViewer", form.Text);
                // These profile files show that the browser environment used a folder under
                // AppInfo.DataDir.
                Assert.True(File.Exists(Path.Combine(AppInfo.DataDir, "WebView2", "EBWebView", "Default", "Preferences")));
            }
        }

        [Fact]
        public void AboutShowsProductNameAndVersionAndClosesOnOk()
        {
            using (var form = new MainForm(new Options()))
            {
                string shown = null;
                EventHandler onIdle = null;
                onIdle = delegate
                {
                    // The dialog is recognised by its window title; Idle keeps firing while the
                    // dialog runs its own message loop.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "バージョン情報");
                    if (dialog == null) return;
                    // The handler unsubscribes before acting, so the dialog is read and closed
                    // only once.
                    Application.Idle -= onIdle;
                    shown = string.Join("\n", Descendants(dialog).Select(c => c.Text));
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                Application.Idle += onIdle;

                // The asserts below rely on this click returning only after the idle handler has
                // pressed the dialog's accept button, so shown is already set.
                Find<ToolStrip>(form).Items.Cast<ToolStripItem>().Single(i => i.Text == "バージョン情報").PerformClick();

                Assert.Contains("eGovViewer", shown);
                Assert.Contains("バージョン " + typeof(MainForm).Assembly.GetName().Version, shown);
            }
        }

        /// <summary>
        /// Walks the controls pre-order, so text in nested containers is included.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control c) =>
            c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        [Theory]
        [InlineData("a.zip", "--bogus")]
        [InlineData("a.zip", "--out")]
        [InlineData("a.zip", "b.zip")]
        public void BadCommandLineGivesTheUsage(params string[] args)
        {
            // An unknown option, --out with no value and a second ZIP path must all throw an
            // ArgumentException whose message carries the usage text.
            var e = Assert.Throws<ArgumentException>(() => Options.Parse(args));
            Assert.Contains("使い方: eGovViewer.exe [ZIP] [--pdf]", e.Message);
        }
    }
}
