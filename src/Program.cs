/*
 * Parses the command line into an Options object, shows a malformed argument list in an error
 * dialog with exit code 1, and otherwise runs MainForm with those options until it closes,
 * returning whatever exit code was set meanwhile. A helper writes the embedded WebView2 loader for
 * the current process architecture into a per-user data folder named after the product, and
 * returns that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EGovViewer {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // Both calls come before any window is created, including the error dialog, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Options opts;
            try { opts = Options.Parse(args); }
            catch (ArgumentException ex) {
                ShowError(ex);
                return 1;
            }
            Application.Run(new MainForm(opts));
            // バッチ実行の失敗は MainForm が終了コード 1 にしている。
            return Environment.ExitCode;
        }

        /// <summary>
        /// 埋め込みの WebView2Loader.dll（プロセスのアーキテクチャ用）を AppInfo.DataDir の下に
        /// 書き出し、そのフォルダーを返す。同じ内容のファイルがあれば書き直さない。
        /// </summary>
        internal static string ExtractNativeLoader() {
            // On a 64-bit Intel process this gives "win-x64", so the resource looked up is
            // "win-x64.WebView2Loader.dll".
            string arch = "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            byte[] dll;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(arch + ".WebView2Loader.dll")) {
                if (s == null) throw new PlatformNotSupportedException("WebView2Loader.dll がありません: " + arch);
                using (MemoryStream ms = new MemoryStream()) {
                    s.CopyTo(ms);
                    dll = ms.ToArray();
                }
            }
            string dir = Path.Combine(AppInfo.DataDir, "WebView2Loader", arch);
            string file = Path.Combine(dir, "WebView2Loader.dll");
            // Comparing the whole file against the embedded bytes means a different copy on disk
            // is overwritten, and an identical one is left alone.
            if (!File.Exists(file) || !File.ReadAllBytes(file).SequenceEqual(dll)) {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, dll);
            }
            return dir;
        }

        internal static void ShowError(Exception ex) {
            MessageBox.Show(ex.Message, ProductInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>コマンドライン: eGovViewer.exe [ZIP] [--pdf] [--out FOLDER] [--paper NAME]</summary>
    sealed class Options {
        const string Usage = "使い方: eGovViewer.exe [ZIP] [--pdf] [--out フォルダー] [--paper 用紙（例: a4横）]";

        public string ZipPath;
        public string Paper;
        public bool PdfBatch;
        public string PdfOutDir;

        /// <summary>不明なオプション、値の欠けたオプション、2 つ目の ZIP は ArgumentException（使い方付き）。</summary>
        public static Options Parse(string[] args) {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                // Every argument not matched below is either rejected as an unknown "--" option or
                // taken as the single positional ZIP path.
                switch (a) {
                    case "--pdf": o.PdfBatch = true; break;
                    case "--out": o.PdfOutDir = Value(args, ref i); break;
                    case "--paper": o.Paper = Value(args, ref i); break;
                    default:
                        if (a.StartsWith("--")) throw new ArgumentException("不明なオプションです: " + a + "\n" + Usage);
                        if (o.ZipPath != null) throw new ArgumentException("ZIP ファイルは 1 つだけ指定してください。\n" + Usage);
                        o.ZipPath = a;
                        break;
                }
            }
            return o;
        }

        static string Value(string[] args, ref int i) {
            // With args ["--out"] and i = 0, 0 + 1 >= 1 holds, so the missing value is reported.
            if (i + 1 >= args.Length) throw new ArgumentException(args[i] + " には値が必要です。\n" + Usage);
            // Pre-incrementing consumes the value here, so the loop's own i++ moves to the
            // argument after it.
            return args[++i];
        }
    }

    static class AppInfo {
        /// <summary>利用者ごとのデータ（WebView2 のプロファイルなど）を置くフォルダー。</summary>
        public static string DataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductInfo.ProductName);
    }
}
