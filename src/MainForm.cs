/*
 * Hosts the viewer window, with a table-of-contents list on the left and a WebView2 browser on the
 * right that shows documents from a loaded ZIP package. Every way of opening a file (dialog, drag
 * and drop, command line, or a link to a local ZIP) ends in OpenZip. OpenZip builds a Renderer,
 * and OnWebResourceRequested uses it to answer each request to the internal egovviewer.invalid
 * host. Choosing an item in the list navigates the browser, and each browser navigation updates
 * the list selection through SyncListWithSource, with _syncingList keeping the two from triggering
 * each other. Nothing touches CoreWebView2 until InitWebViewAsync sets _webReady, and a path
 * requested earlier waits in _pendingPath. Print, PDF save and original-file save all act on the
 * page being shown, and batch mode writes every document as a PDF and reports failure only through
 * the exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EGovViewer {
    /// <summary>
    /// 本文の描画に「本物の Web ブラウザー」を使う。
    /// 印刷用スタイル・行内画像・テーブルの段組を正しく表示するため。
    /// </summary>
    sealed class MainForm : Form {
        // WebView2 ランタイムのダウンロードページ。
        const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>PDF 保存時の用紙サイズ（A・B 判）。</summary>
        sealed class PaperSize {
            /// <summary>
            /// Width and Height are in inches, as WebView2 print settings expect, and hold the
            /// portrait dimensions even for landscape entries; only Landscape selects the rotated
            /// orientation.
            /// </summary>
            public string Name;
            public double Width;
            public double Height;
            public bool Landscape;
            /// <summary>
            /// The combo box shows this text for each entry.
            /// </summary>
            public override string ToString() { return Name; }
        }

        readonly ToolStrip _toolbar = new ToolStrip();
        /// <summary>
        /// Kept as fields so UpdateCommands can enable or disable them whenever the shown page
        /// changes.
        /// </summary>
        readonly ToolStripButton _btnBack, _btnForward, _btnPrint, _btnPdf, _btnSaveOriginal;
        readonly ToolStripComboBox _paper = new ToolStripComboBox();
        readonly SplitContainer _split = new SplitContainer();
        readonly ListBox _list = new ListBox();
        readonly WebView2 _web = new WebView2();
        readonly StatusStrip _status = new StatusStrip();
        readonly ToolStripStatusLabel _statusLabel = new ToolStripStatusLabel();

        /// <summary>
        /// ZipPath, Paper, PdfBatch and PdfOutDir are read from these options.
        /// </summary>
        readonly Options _opts;
        /// <summary>
        /// Holds the path to open once the browser is ready; OpenZip parks any earlier request
        /// here, and InitWebViewAsync opens it afterwards.
        /// </summary>
        string _pendingPath;
        /// <summary>
        /// Package and renderer stay null until the first successful OpenZip and are replaced
        /// together after that, so a failed open leaves the previous package on screen.
        /// </summary>
        EGovPackage _pkg;
        Renderer _renderer;
        /// <summary>
        /// Set only after CoreWebView2 exists and all its handlers are attached; code that uses
        /// _web.CoreWebView2 checks this flag first or runs only after it is set.
        /// </summary>
        bool _webReady;
        /// <summary>
        /// True while SyncListWithSource changes the selection, so OnListSelected ignores the
        /// SelectedIndexChanged that follows instead of navigating again.
        /// </summary>
        bool _syncingList;

        /// <summary>
        /// Builds the controls only; the browser is created later, from OnShown, so the ZIP path
        /// from the options waits in _pendingPath until then.
        /// </summary>
        public MainForm(Options opts) {
            _opts = opts;
            _pendingPath = opts.ZipPath;

            Text = ProductInfo.ProductName;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Sizes below are written for 96 DPI and scaled by DPI autoscaling.
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Yu Gothic UI", 9.0f);
            Size = new Size(1200, 860);
            MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // The form and the list both accept dropped files through the same two handlers.
            AllowDrop = true;

            // --- ツールバー ---
            _toolbar.GripStyle = ToolStripGripStyle.Hidden;
            _toolbar.ImageScalingSize = new Size(16, 16);
            _toolbar.Padding = new Padding(4, 2, 4, 2);
            _toolbar.Items.Add(Button("開く(&O)...", "ZIP ファイルを開く (Ctrl+O)", delegate { OpenWithDialog(); }));
            _toolbar.Items.Add(new ToolStripSeparator());
            // Back and forward use the browser's own history of pages visited in this session.
            _btnBack = Button("◀ 戻る", "前の文書に戻る (Alt+←)", delegate { if (_web.CanGoBack) _web.GoBack(); });
            _btnForward = Button("進む ▶", "次の文書に進む (Alt+→)", delegate { if (_web.CanGoForward) _web.GoForward(); });
            _toolbar.Items.Add(_btnBack);
            _toolbar.Items.Add(_btnForward);
            _toolbar.Items.Add(new ToolStripSeparator());
            _btnPrint = Button("印刷(&P)...", "印刷プレビューを表示して印刷 (Ctrl+P)", delegate { Print(); });
            // The async delegate lets the dialog and PDF writing run on the UI thread without
            // blocking it; SavePdfAsync handles its own write errors.
            _btnPdf = Button("PDF 保存(&S)...", "表示中の文書を PDF で保存 (Ctrl+S)", async delegate { await SavePdfAsync(); });
            _toolbar.Items.Add(_btnPrint);
            _toolbar.Items.Add(_btnPdf);
            _toolbar.Items.Add(new ToolStripLabel("用紙:"));
            _paper.DropDownStyle = ComboBoxStyle.DropDownList;
            _paper.ToolTipText = "PDF 保存時の用紙サイズ・向き";
            _paper.Items.AddRange(new object[] {
                new PaperSize { Name = "A4 縦", Width = 8.27, Height = 11.69 },
                new PaperSize { Name = "A4 横", Width = 8.27, Height = 11.69, Landscape = true },
                new PaperSize { Name = "A3 縦", Width = 11.69, Height = 16.54 },
                new PaperSize { Name = "A3 横", Width = 11.69, Height = 16.54, Landscape = true },
                new PaperSize { Name = "B4 縦", Width = 10.12, Height = 14.33 },
                new PaperSize { Name = "B4 横", Width = 10.12, Height = 14.33, Landscape = true },
            });
            // A4 portrait is the default before the paper option is applied.
            _paper.SelectedIndex = 0;
            // Matches with spaces removed from both names and without case, so "a4横" and "A4 横"
            // select "A4 横". An unknown value leaves A4 portrait selected.
            if (!string.IsNullOrEmpty(opts.Paper)) {
                // The first match in list order wins; a value such as "A4" with no orientation
                // equals no entry's name, so A4 portrait stays selected.
                PaperSize wanted = _paper.Items.OfType<PaperSize>()
                    .FirstOrDefault(p => string.Equals(p.Name.Replace(" ", ""), opts.Paper.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                if (wanted != null) _paper.SelectedItem = wanted;
            }
            // A fixed width of 80 pixels at 96 DPI keeps the combo from sizing itself to its text.
            _paper.AutoSize = false;
            _paper.Width = 80;
            _toolbar.Items.Add(_paper);
            _toolbar.Items.Add(new ToolStripSeparator());
            _btnSaveOriginal = Button("元ファイル保存...", "選択中のファイル（CSV など）をそのまま保存", delegate { SaveOriginal(); });
            _toolbar.Items.Add(_btnSaveOriginal);
            ToolStripButton about = Button("バージョン情報", null, delegate { ShowAbout(); });
            // Right alignment pushes the about button to the far end of the toolbar.
            about.Alignment = ToolStripItemAlignment.Right;
            _toolbar.Items.Add(about);

            // --- 目次 ---
            _list.Dock = DockStyle.Fill;
            // With IntegralHeight off, the list fills the panel exactly instead of snapping to
            // whole rows.
            _list.IntegralHeight = false;
            _list.BorderStyle = BorderStyle.None;
            _list.ItemHeight = 22;
            // Owner drawing lets DrawListItem show cover entries in bold and cut long titles with
            // an ellipsis; 22 is the fixed row height.
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.DrawItem += DrawListItem;
            _list.SelectedIndexChanged += delegate { OnListSelected(); };
            _list.AllowDrop = true;
            _list.DragEnter += OnDragEnter;
            _list.DragDrop += OnDragDrop;

            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.White;

            _split.Dock = DockStyle.Fill;
            // The list panel keeps its width when the window is resized, and the browser panel
            // takes up the change.
            _split.FixedPanel = FixedPanel.Panel1;
            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_web);

            _status.Items.Add(_statusLabel);
            _statusLabel.Spring = true;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

            // Added before the toolbar and status strip so that, under WinForms docking order,
            // those strips claim the top and bottom edges first and the split container fills what
            // is left.
            Controls.Add(_split);
            Controls.Add(_toolbar);
            Controls.Add(_status);

            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;

            // In batch mode the form is still shown, because OnShown is what starts the browser,
            // but it is placed far off-screen and kept off the taskbar.
            if (opts.PdfBatch) {
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-32000, -32000);
            }
            // Runs before the browser exists; while _webReady is false CurrentPath returns null,
            // so every toolbar command except open and about starts disabled.
            UpdateCommands();
        }

        /// <summary>
        /// Reports errors to the user with a modal message box in interactive mode; in batch mode
        /// it shows no UI at all.
        /// </summary>
        void ShowMessage(string text, MessageBoxIcon icon) {
            if (_opts.PdfBatch) {
                // バッチ実行中に出すのは異常時だけなので、終了コードで知らせる。
                Environment.ExitCode = 1;
                return;
            }
            MessageBox.Show(this, text, ProductInfo.ProductName, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Makes a text-only toolbar button with the given tooltip and click handler.
        /// </summary>
        static ToolStripButton Button(string text, string tip, EventHandler onClick) {
            ToolStripButton b = new ToolStripButton(text);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.ToolTipText = tip;
            b.Click += onClick;
            return b;
        }

        // ---------------------------------------------------------------
        // WebView2 の初期化
        // ---------------------------------------------------------------

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            // 目次の幅は DPI 倍率に応じて決める（その場の DPI で設定する）。
            _split.SplitterDistance = (int)(300 * AutoScaleFactor.Width);
            // OnShown is async void, so the window is already visible while the browser is
            // created; InitWebViewAsync catches its own exceptions.
            await InitWebViewAsync();
        }

        /// <summary>
        /// Creates the browser environment, attaches every handler, then opens the pending file or
        /// the welcome page. A failure during creation closes the form; in batch mode the exit code
        /// is set to 1 and no dialog appears.
        /// </summary>
        async Task InitWebViewAsync() {
            try {
                // WebView2Loader.dll を展開し、その場所から読み込む。
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.ExtractNativeLoader());

                // The browser profile is kept under the application's data folder.
                string userDataDir = Path.Combine(AppInfo.DataDir, "WebView2");
                // Must run before CreateAsync, because the preferences file is only seeded when it
                // does not exist yet.
                SeedPrintPreferences(userDataDir);
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataDir);
                await _web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException) {
                if (_opts.PdfBatch) {
                    System.Environment.ExitCode = 1;
                    Close();
                    return;
                }
                DialogResult r = MessageBox.Show(this,
                    "表示に必要な「Microsoft Edge WebView2 ランタイム」がインストールされていません。\n" +
                    "ダウンロードページを開きますか？",
                    ProductInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r == DialogResult.Yes) OpenExternal(RuntimeDownloadUrl);
                Close();
                return;
            }
            catch (Exception ex) {
                ShowMessage("表示エンジンを初期化できませんでした。\n" + ex.Message, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2 core = _web.CoreWebView2;
            // Developer tools are available only while a debugger is attached.
            core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
            core.Settings.IsStatusBarEnabled = true;
            core.Settings.IsZoomControlEnabled = true;
            // With host objects and web messages turned off, pages have no channel into the
            // application.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            // オートコンプリートの履歴やパスワード履歴は保存しない
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            // Every request to the internal host, of any resource type, goes to
            // OnWebResourceRequested; .invalid is a reserved top-level domain, so no real server
            // answers for it.
            core.AddWebResourceRequestedFilter("https://egovviewer.invalid/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            // Browser downloads are always cancelled; files are saved through the toolbar commands
            // instead.
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            // These three events keep the buttons, list selection and window caption in step with
            // whatever page the browser shows, including pages reached by back and forward.
            core.HistoryChanged += delegate { UpdateCommands(); };
            core.SourceChanged += delegate { SyncListWithSource(); };
            core.DocumentTitleChanged += delegate { UpdateTitle(); };

            // Set only after the handlers are attached, so OpenZip cannot navigate before
            // OnWebResourceRequested is in place.
            _webReady = true;

            if (_opts.PdfBatch) {
                // Batch mode closes the window whether or not the package opened; a failed OpenZip
                // has already set exit code 1 through ShowMessage.
                if (OpenZip(_pendingPath)) await RunPdfBatchAsync();
                Close();
            }
            else if (!string.IsNullOrEmpty(_pendingPath)) {
                OpenZip(_pendingPath);
            }
            else {
                ShowWelcome();
            }
        }

        /// <summary>
        /// 印刷プレビューを最初から「ヘッダ／フッターなし・背景のグラフィックスあり」で開く。
        /// プレビューの設定は利用者ごとの WebView2 環境に保存されるため、環境の作成時に一度だけ
        /// 同等の設定を書き込んでおく。
        /// （一度開いた後に変更した設定は、そちらが優先される。）
        /// </summary>
        static void SeedPrintPreferences(string userDataDir) {
            try {
                // The Preferences file of the default profile inside the WebView2 user data
                // folder.
                string prefs = Path.Combine(userDataDir, "EBWebView", "Default", "Preferences");
                // Leaving an existing file alone also keeps every other setting the browser has
                // written to it.
                if (File.Exists(prefs)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(prefs));
                // The sticky print-preview state is itself a JSON string nested inside the outer
                // JSON, which is why its quotes are escaped twice.
                File.WriteAllText(prefs,
                    "{\"printing\":{\"print_preview_sticky_settings\":{\"appState\":" +
                    "\"{\\\"version\\\":2,\\\"isHeaderFooterEnabled\\\":false,\\\"isCssBackgroundEnabled\\\":true}\"}}}");
            }
            catch (Exception) {
                // 設定できなくても表示には影響しないため、起動は続ける
            }
        }

        /// <summary>
        /// Shows an inline page built by Renderer.Page rather than one served from the internal
        /// host, so no package path is shown and the output buttons stay disabled.
        /// </summary>
        void ShowWelcome() {
            _web.CoreWebView2.NavigateToString(Renderer.Page(ProductInfo.ProductName,
                "<p>e-Gov の電子公文書・電子通達で取得した <b>ZIP ファイル</b>をこのウィンドウに" +
                "ドラッグ＆ドロップするか、［開く］から選択してください。</p>" +
                "<p class=note>文書を表示したあと、［印刷］または［PDF 保存］で出力できます。</p>"));
        }

        // ---------------------------------------------------------------
        // 内部スキーム https://egovviewer.invalid/
        // ---------------------------------------------------------------

        void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            // Maps the requested URL back to a path inside the package and renders that entry on
            // demand. A URL that maps to no path, having no package open, or a null render result
            // all produce an empty 404.
            CoreWebView2Environment env = _web.CoreWebView2.Environment;
            // パッケージ内のファイルを描画して返す。
            string asset = Renderer.ToPath(e.Request.Uri);
            RenderResult r = (asset != null && _renderer != null) ? _renderer.Render(asset) : null;
            if (r == null) {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // Each request gets a new MemoryStream; no-store stops the browser from reusing a
            // response, which matters because every package is served under the same host and
            // paths from two packages can coincide.
            e.Response = env.CreateWebResourceResponse(
                new MemoryStream(r.Body), 200, "OK",
                "Content-Type: " + r.ContentType + "\r\nCache-Control: no-store");
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // A URI that cannot be parsed is allowed to proceed unchanged.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri)) return;
            if (uri.Scheme == "data" || uri.Scheme == "about") return;              // 表示中の本文
            if (string.Equals(uri.Host, "egovviewer.invalid", StringComparison.OrdinalIgnoreCase))
                return;

            // From here on the navigation is always cancelled, and the URI is handled by its type:
            // a local ZIP is opened here, web and mail links go to the shell, and anything else is
            // dropped.
            e.Cancel = true;          // 外部へのリンクはアプリ内では開かない
            if (uri.IsFile) {
                if (EGovPackage.Extension(uri.LocalPath) == ".zip")
                    BeginInvoke(new Action(() => OpenZip(uri.LocalPath)));
                return;
            }
            // Any other scheme, such as a local file that is not a ZIP, is cancelled and ignored.
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ||
                uri.Scheme == Uri.UriSchemeMailto)
                OpenExternal(uri.AbsoluteUri);
        }

        /// <summary>
        /// Never opens a pop-up window: internal links load in the same view, http and https go to
        /// the default browser, and anything else, mailto included, is dropped.
        /// </summary>
        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            if (Renderer.ToPath(e.Uri) != null) { _web.CoreWebView2.Navigate(e.Uri); return; }
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                OpenExternal(uri.AbsoluteUri);
        }

        /// <summary>
        /// Hands the URL to the shell; UseShellExecute must be on for the operating system to
        /// choose the default handler for a URL.
        /// </summary>
        static void OpenExternal(string url) {
            try {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { Program.ShowError(ex); }
        }

        // ---------------------------------------------------------------
        // 開く
        // ---------------------------------------------------------------

        void OpenWithDialog() {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.Title = "e-Gov から取得した ZIP ファイルを開く";
                d.Filter = "ZIP ファイル (*.zip)|*.zip|すべてのファイル (*.*)|*.*";
                // Starts in the folder of the ZIP that is currently open, if there is one.
                if (_pkg != null) d.InitialDirectory = Path.GetDirectoryName(_pkg.ZipPath);
                if (d.ShowDialog(this) == DialogResult.OK) OpenZip(d.FileName);
            }
        }

        /// <summary>
        /// Returns true only when a package was loaded and the list rebuilt; before the browser is
        /// ready it just stores the path and returns false. On any load failure the previous
        /// package, renderer and list stay as they were.
        /// </summary>
        bool OpenZip(string path) {
            if (!_webReady) { _pendingPath = path; return false; }

            EGovPackage pkg;
            try {
                // A relative command-line path is resolved against the current directory, so the
                // status bar and title show an absolute location.
                path = Path.GetFullPath(path);
                if (!File.Exists(path)) throw new FileNotFoundException("ファイルが見つかりません。\n" + path);
                Cursor = Cursors.WaitCursor;
                pkg = EGovPackage.Load(path);
            }
            catch (InvalidDataException ex) {
                ShowMessage("ZIP ファイルとして読み込めませんでした。\n" + ex.Message, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex) {
                ShowMessage(ex.Message, MessageBoxIcon.Error);
                return false;
            }
            finally { Cursor = Cursors.Default; }

            // Swapped only after a successful load, so OnWebResourceRequested serves the new
            // package from the next request onward.
            _pkg = pkg;
            _renderer = new Renderer(pkg);

            // BeginUpdate and EndUpdate keep the list from redrawing once per item while it is
            // refilled.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (DocItem d in pkg.Documents) _list.Items.Add(d);
            _list.EndUpdate();
            _statusLabel.Text = path;

            // An empty package gets an inline page listing every entry path, HTML-escaped, so the
            // user can see what the ZIP contains.
            if (pkg.Documents.Count == 0) {
                _web.CoreWebView2.NavigateToString(Renderer.Page(Path.GetFileName(path),
                    "<p class=note>表示できる文書が含まれていません。</p>" +
                    "<ul>" + string.Concat(pkg.AllPaths.Select(p => "<li>" + Renderer.Esc(p) + "</li>")) + "</ul>"));
            }
            else if (!_opts.PdfBatch) {
                // Selecting the first entry raises SelectedIndexChanged, which navigates to it;
                // batch mode skips this because RunPdfBatchAsync does its own navigation.
                _list.SelectedIndex = 0;
            }
            UpdateTitle();
            UpdateCommands();
            return true;
        }

        // ---------------------------------------------------------------
        // 目次と本文の同期
        // ---------------------------------------------------------------

        void OnListSelected() {
            // _syncingList blocks the feedback path from SyncListWithSource.
            if (_syncingList || !_webReady) return;
            DocItem d = _list.SelectedItem as DocItem;
            if (d == null) return;
            string url = Renderer.ToUrl(d.Path);
            // Navigates only when the chosen entry differs from the page already shown, so
            // selecting the current item again does not reload it.
            if (_web.Source == null || _web.Source.AbsoluteUri != url) _web.CoreWebView2.Navigate(url);
            UpdateCommands();
        }

        /// <summary>
        /// Runs on every source change, back and forward included, and matches the package path
        /// without regard to case.
        /// </summary>
        void SyncListWithSource() {
            string path = CurrentPath();
            _syncingList = true;
            try {
                DocItem found = _list.Items.OfType<DocItem>()
                    .FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
                _list.SelectedItem = found;       // 見つからなければ選択解除
            }
            finally { _syncingList = false; }
            UpdateCommands();
        }

        /// <summary>
        /// Searches the package's document list rather than the list box, so it works even when no
        /// list item is selected; returns null when nothing matches or no package is open.
        /// </summary>
        DocItem CurrentItem() {
            string path = CurrentPath();
            return _pkg == null ? null
                : _pkg.Documents.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>表示中の文書のパッケージ内パス。パッケージ外のページでは null。</summary>
        string CurrentPath() {
            // Before the browser exists there is no source to read.
            if (!_webReady || _web.Source == null) return null;
            return Renderer.ToPath(_web.Source.AbsoluteUri);
        }

        // ---------------------------------------------------------------
        // 表示
        // ---------------------------------------------------------------

        void UpdateTitle() {
            if (_pkg == null) { Text = ProductInfo.ProductName; return; }
            string t = _webReady ? _web.CoreWebView2.DocumentTitle : null;
            // For example, a page titled "Report" in a.zip gives "Report - a.zip - " followed by
            // the product name; a blank title, or one starting with "http" such as a bare URL,
            // leaves off the first part.
            Text = (string.IsNullOrWhiteSpace(t) || t.StartsWith("http") ? "" : t + " - ")
                 + Path.GetFileName(_pkg.ZipPath) + " - " + ProductInfo.ProductName;
        }

        void UpdateCommands() {
            bool hasPath = CurrentPath() != null;
            // Back and forward also need an open package, so history left from the welcome page
            // alone does not enable them.
            _btnBack.Enabled = _webReady && _web.CanGoBack && _pkg != null;
            _btnForward.Enabled = _webReady && _web.CanGoForward && _pkg != null;
            // The output buttons depend on whether a package document is on screen, not only on
            // whether a package is open.
            _btnPrint.Enabled = hasPath;
            _btnPdf.Enabled = hasPath;
            _btnSaveOriginal.Enabled = hasPath;
        }

        void DrawListItem(object sender, DrawItemEventArgs e) {
            e.DrawBackground();
            // The index is -1 when an empty list still paints, and then only the background is
            // drawn.
            if (e.Index < 0) return;

            DocItem d = (DocItem)_list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // A bold font is created only for cover entries and disposed after drawing; the shared
            // e.Font is never disposed.
            Font f = d.IsCover ? new Font(e.Font, FontStyle.Bold) : e.Font;
            // Insets the text 6 pixels on the left and 2 on the right: bounds at X 0 with width
            // 200 give a rectangle from X 6 with width 192.
            Rectangle r = new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
            // NoPrefix stops an '&' in a title from turning into a mnemonic underline, and
            // EndEllipsis cuts long titles with an ellipsis.
            TextRenderer.DrawText(e.Graphics, d.Display, f, r,
                selected ? SystemColors.HighlightText : SystemColors.ControlText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (d.IsCover) f.Dispose();
            e.DrawFocusRectangle();
        }

        // ---------------------------------------------------------------
        // 印刷・PDF 保存
        // ---------------------------------------------------------------

        void Print() {
            // Does nothing on the welcome page or on the page for an empty package.
            if (CurrentPath() == null) return;
            // ブラウザーの「印刷プレビュー」＋「印刷」ダイアログを表示する。
            _web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }

        /// <summary>
        /// Asks for a file name first, then either copies an embedded PDF byte for byte or prints
        /// the shown page to PDF. A write error goes to Program.ShowError and leaves the status bar
        /// unchanged.
        /// </summary>
        async Task SavePdfAsync() {
            string path = CurrentPath();
            if (path == null) return;
            bool wasPdf = EGovPackage.Extension(path) == ".pdf";

            string file;
            using (SaveFileDialog d = new SaveFileDialog()) {
                d.Title = "PDF ファイルとして保存";
                d.Filter = "PDF ファイル (*.pdf)|*.pdf";
                // The name comes from the document's suggested name or, failing that, from the
                // entry's file name without its extension, with invalid characters replaced:
                // "Notice:01" becomes "Notice_01.pdf".
                d.FileName = SafeFileName(CurrentItem()?.SuggestedName ?? Path.GetFileNameWithoutExtension(path)) + ".pdf";
                d.InitialDirectory = Path.GetDirectoryName(_pkg.ZipPath);
                d.OverwritePrompt = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                file = d.FileName;
            }

            try {
                Cursor = Cursors.WaitCursor;
                if (wasPdf) {
                    // 元が PDF の文書は、そのままの内容で保存する。
                    File.WriteAllBytes(file, _pkg.Read(path));
                }
                else {
                    // 保存時の PDF は「ヘッダ／フッターなし・背景のグラフィックスあり」固定。
                    await PrintCurrentToPdfAsync(file);
                }
                _statusLabel.Text = "PDF を保存しました: " + file;
            }
            catch (Exception ex) { Program.ShowError(ex); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// 表示中の文書を PDF に書き出す。
        /// 用紙サイズは画面の［用紙］設定に従い、日付などのヘッダ／フッターは含めず、
        /// 背景のグラフィックスは刷り込む。
        /// </summary>
        async Task PrintCurrentToPdfAsync(string file) {
            // Reads the paper choice each time it is called, so a batch run uses the size chosen
            // through the options.
            PaperSize paper = (PaperSize)_paper.SelectedItem;
            CoreWebView2PrintSettings settings = _web.CoreWebView2.Environment.CreatePrintSettings();
            settings.PageWidth = paper.Width;
            settings.PageHeight = paper.Height;
            settings.Orientation = paper.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            // A margin of 0.4 inch on every side.
            settings.MarginLeft = settings.MarginRight = settings.MarginTop = settings.MarginBottom = 0.4;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;       // ヘッダ／フッター（日付・URL 等）は含めない
            // PrintToPdfAsync reports failure by returning false; the code turns that into an
            // IOException so callers' catch blocks treat it like any other write error.
            bool ok = await _web.CoreWebView2.PrintToPdfAsync(file, settings);
            if (!ok) throw new IOException("PDF の作成に失敗しました。保存先に書き込めるか確認してください。\n" + file);
        }

        /// <summary>
        /// Writes each document in package order to PdfOutDir, or to the ZIP's own folder when none
        /// is given. The first failure stops the loop and sets exit code 1, and files already
        /// written are kept.
        /// </summary>
        async Task RunPdfBatchAsync() {
            try {
                string outDir = Path.GetFullPath(_opts.PdfOutDir ?? Path.GetDirectoryName(_pkg.ZipPath));
                Directory.CreateDirectory(outDir);
                foreach (DocItem d in _pkg.Documents) {
                    // UniqueFileName also separates two documents with the same suggested name in
                    // one run, because the first file already exists on disk when the second is
                    // named.
                    string file = UniqueFileName(Path.Combine(outDir, SafeFileName(d.SuggestedName) + ".pdf"));
                    if (EGovPackage.Extension(d.Path) == ".pdf") {
                        File.WriteAllBytes(file, _pkg.Read(d.Path));
                        continue;
                    }
                    // Printing waits for navigation to finish, so the page is fully loaded before
                    // it is written out.
                    await NavigateAndWaitAsync(Renderer.ToUrl(d.Path));
                    await PrintCurrentToPdfAsync(file);
                }
            }
            catch (Exception) {
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Turns one navigation into a Task. The handler removes itself on the first
        /// NavigationCompleted and completes the task with success or with an IOException that
        /// carries the web error status; it is attached before Navigate so a quick completion
        /// cannot be missed.
        /// </summary>
        Task NavigateAndWaitAsync(string url) {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                _web.CoreWebView2.NavigationCompleted -= handler;
                if (e.IsSuccess) tcs.TrySetResult(true);
                else tcs.TrySetException(new IOException("文書を表示できませんでした: " + e.WebErrorStatus));
            };
            _web.CoreWebView2.NavigationCompleted += handler;
            _web.CoreWebView2.Navigate(url);
            return tcs.Task;
        }

        /// <summary>PDF の名前が既存のファイルと重複しないようにする。</summary>
        static string UniqueFileName(string file) {
            // If report.pdf exists, the method tries report (2).pdf, report (3).pdf and so on, and
            // returns the first name not yet taken.
            if (!File.Exists(file)) return file;
            string dir = Path.GetDirectoryName(file);
            string name = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            for (int n = 2; ; n++) {
                string candidate = Path.Combine(dir, name + " (" + n + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
        }

        // ---------------------------------------------------------------
        // 元の添付ファイルを保存
        // ---------------------------------------------------------------

        void SaveOriginal() {
            // Copies the raw bytes of the shown entry without any rendering, and offers the
            // entry's own file name as the default.
            string path = CurrentPath();
            if (path == null) return;
            using (SaveFileDialog d = new SaveFileDialog()) {
                d.Title = "元ファイルを保存";
                d.FileName = SafeFileName(Path.GetFileName(path));
                d.Filter = "すべてのファイル (*.*)|*.*";
                d.InitialDirectory = Path.GetDirectoryName(_pkg.ZipPath);
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try {
                    File.WriteAllBytes(d.FileName, _pkg.Read(path));
                    _statusLabel.Text = "保存しました: " + d.FileName;
                }
                catch (Exception ex) { Program.ShowError(ex); }
            }
        }

        static string SafeFileName(string name) {
            // Each character that is invalid in a file name becomes '_'; path separators are among
            // these characters, so a nested entry name cannot create folders.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        void ShowAbout() {
            Ui.AboutDialog.Show(this, ProductInfo.ProductName, ProductInfo.Description, typeof(MainForm).Assembly);
        }

        // ---------------------------------------------------------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Ctrl+O, Ctrl+P and Ctrl+S are consumed here by returning true; every other key goes
            // on to normal processing.
            switch (keyData) {
                case Keys.Control | Keys.O:
                    OpenWithDialog();
                    return true;
                case Keys.Control | Keys.P:
                    Print();
                    return true;
                case Keys.Control | Keys.S:
                    SavePdfAsync();
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        static void OnDragEnter(object sender, DragEventArgs e) {
            // Only file drops are accepted and shown with the copy cursor; the file's contents are
            // checked only when the package is loaded.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void OnDragDrop(object sender, DragEventArgs e) {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // Only the first dropped file is opened, and the rest are ignored.
            OpenZip(files[0]);
        }
    }
}
