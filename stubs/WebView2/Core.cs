// A stand-in for the WebView2 runtime (Microsoft Edge), which can't run off Windows. Written from the calls
// that src/MainForm.cs makes: it lays out no HTML and runs no script, but navigates, serves the pages through
// WebResourceRequested, keeps a history, raises the events in the browser's order, and prints the page's text
// to PDF. On Windows the program builds against the real Microsoft.Web.WebView2 package instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    /// <summary>Never thrown here: the stand-in is always "installed".</summary>
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        static string _loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) => _loaderFolder = folderPath;

        /// <summary>Like the real loader, fails when no WebView2Loader.dll is where it was told to look.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // browserExecutableFolder is ignored here, and only the loader DLL's presence is
            // checked; WebView2 uses that folder to run a fixed-version runtime and otherwise
            // needs an installed runtime.
            string folder = _loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(Path.Combine(folder, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll was not found in " + folder);
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    /// <summary>
    /// Every setting here starts false and none is read; in WebView2 all of these but
    /// IsPasswordAutosaveEnabled default to true and change what the browser allows.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2PrintSettings
    {
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        internal string Headers;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control _view;
        readonly Action<string> _show;
        readonly List<string> _filters = new List<string>();
        readonly List<string> _history = new List<string>();
        int _index = -1;
        string _text = "";

        internal CoreWebView2(Control view, CoreWebView2Environment environment, Action<string> show)
        {
            _view = view;
            Environment = environment;
            _show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public string DocumentTitle { get; private set; } = "";
        internal Uri Source { get; private set; }
        internal bool CanGoBack => _index > 0;
        internal bool CanGoForward => _index < _history.Count - 1;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        /// <summary>
        /// SourceChanged passes null here; in WebView2 its handler gets
        /// CoreWebView2SourceChangedEventArgs, which tells whether a new document was loaded.
        /// </summary>
        public event EventHandler<object> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>A pattern ending in * matches every URL that starts with the rest of it.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filters.Add(uri);

        // As in the browser, a navigation starts once the caller has returned to the message loop.
        public void Navigate(string uri) => _view.BeginInvoke(new Action(() => Load(uri, -1)));

        public void NavigateToString(string htmlContent) =>
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));

        internal void GoBack() { if (CanGoBack) _view.BeginInvoke(new Action(() => Load(_history[_index - 1], _index - 1))); }

        internal void GoForward() { if (CanGoForward) _view.BeginInvoke(new Action(() => Load(_history[_index + 1], _index + 1))); }

        /// <summary>historyIndex is the entry that is shown again (back/forward), or -1 for a new one.</summary>
        void Load(string uri, int historyIndex)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }

            if (!Fetch(uri, out int status, out string contentType, out byte[] body))
            {
                Completed(false, CoreWebView2WebErrorStatus.CannotConnect);
                return;
            }
            bool html = contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
            if (!html && !contentType.StartsWith("text/") && !contentType.StartsWith("image/") && !contentType.StartsWith("application/pdf"))
            {
                // Not a page that the browser shows: it would be downloaded, and the current page stays.
                DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
                // Any Cancel set by a handler is ignored and nothing is saved; in WebView2 the
                // download goes ahead unless a handler sets Cancel.
                Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }

            if (historyIndex < 0)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(uri);
                _index = _history.Count - 1;
            }
            else _index = historyIndex;
            Source = new Uri(uri.StartsWith("data:") ? "about:blank" : uri);
            string page = html ? Decode(body, contentType) : null;
            _text = html ? HtmlToText(page) : "[" + contentType + ", " + body.Length.ToString("N0") + " bytes]";
            _show(_text);
            SourceChanged?.Invoke(this, null);
            HistoryChanged?.Invoke(this, null);
            Match title = page == null ? Match.Empty : Regex.Match(page, @"<title[^>]*>(.*?)</title", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : Source.AbsoluteUri;
            DocumentTitleChanged?.Invoke(this, null);
            Completed(status >= 200 && status < 300, CoreWebView2WebErrorStatus.Unknown);
        }

        void Completed(bool success, CoreWebView2WebErrorStatus error) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = error });

        /// <summary>data: URLs are read as they are; others only through a WebResourceRequested filter.</summary>
        bool Fetch(string uri, out int status, out string contentType, out byte[] body)
        {
            status = 200;
            contentType = "text/html; charset=utf-8";
            body = null;
            if (uri.StartsWith("data:"))
            {
                body = Convert.FromBase64String(uri.Substring(uri.IndexOf(";base64,") + 8));
                return true;
            }
            // Only a trailing * works as a wildcard, and the resource context is ignored. WebView2
            // takes * anywhere in the pattern and loads URLs that no filter matches from the
            // network rather than failing them as CannotConnect.
            if (!_filters.Exists(f => f.EndsWith("*")
                    ? uri.StartsWith(f.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(uri, f, StringComparison.OrdinalIgnoreCase))) return false;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, e);
            if (e.Response == null) return false;
            status = e.Response.StatusCode;
            Match type = Regex.Match(e.Response.Headers ?? "", @"^Content-Type:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            contentType = type.Success ? type.Groups[1].Value : "text/html";
            var ms = new MemoryStream();
            e.Response.Content?.CopyTo(ms);
            body = ms.ToArray();
            return true;
        }

        /// <summary>The charset of the Content-Type, else of a meta tag, else UTF-8.</summary>
        static string Decode(byte[] body, string contentType)
        {
            string head = Encoding.ASCII.GetString(body, 0, Math.Min(body.Length, 1024));
            Match m = Regex.Match(contentType + " " + head, @"charset\s*=\s*[""']?([\w-]+)", RegexOptions.IgnoreCase);
            try { return (m.Success ? Encoding.GetEncoding(m.Groups[1].Value) : Encoding.UTF8).GetString(body); }
            catch (ArgumentException) { return Encoding.UTF8.GetString(body); }
        }

        /// <summary>The page as text: tags dropped, block ends as line breaks, cells apart by tabs, entities decoded.</summary>
        static string HtmlToText(string html)
        {
            html = Regex.Replace(html.Replace("\r\n", "\n"), @"(?is)<(head|script|style)\b.*?</\1\s*>|<!--.*?-->", "");
            // White space folds, except inside <pre>, which keeps it (held as \u0001 and \u0002 meanwhile).
            html = Regex.Replace(html, @"(?is)<pre\b.*?</pre\s*>|\s+",
                m => m.Value[0] == '<' ? m.Value.Replace('\n', '\u0001').Replace(' ', '\u0002') : " ");
            html = Regex.Replace(html, @"(?i)<(br|hr)\b[^>]*>|</(p|div|h[1-6]|li|ul|ol|dl|dt|dd|tr|table|caption|pre|blockquote|section)\s*>|<(p|div|h[1-6]|ul|ol|dl|table|pre|blockquote|section)\b[^>]*>", "\n");
            html = Regex.Replace(html, @"(?i)</t[dh]\s*>", "\t");
            string text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
            text = Regex.Replace(text, @" *\n[ \t]*", "\n");
            text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
            return text.Replace('\u0001', '\n').Replace('\u0002', ' ');
        }

        /// <summary>No printer here: says which page would be printed.</summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) =>
            MessageBox.Show(_view.FindForm(), "印刷できるプリンターがありません（WebView2 の代替）。\n印刷するページ: " + DocumentTitle,
                "印刷", MessageBoxButtons.OK, MessageBoxIcon.Information);

        /// <summary>Writes the shown page's text as a PDF; false when the file can't be written.</summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        {
            try
            {
                File.WriteAllBytes(resultFilePath, PdfWriter.Write(_text, printSettings));
                return Task.FromResult(true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Task.FromResult(false);
            }
        }
    }
}
