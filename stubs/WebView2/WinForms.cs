// A stand-in for the WebView2 runtime (Microsoft Edge), which can't run off Windows. Written from the calls
// that src/MainForm.cs makes: the control shows the current page as text (see CoreWebView2 in Core.cs).
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox _page = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, AllowDrop = true,
        };

        public WebView2()
        {
            Controls.Add(_page);
            AllowDrop = true;
            // A dropped file is navigated to by its file:/// URL, as the browser does.
            DragEventHandler enter = (s, e) =>
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            DragEventHandler drop = (s, e) =>
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                    CoreWebView2?.Navigate(new Uri(files[0]).AbsoluteUri);
            };
            DragEnter += enter;
            DragDrop += drop;
            _page.DragEnter += enter;
            _page.DragDrop += drop;
        }

        // Alt+← / Alt+→ move through the history, as in the browser.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.Left)) { GoBack(); return true; }
            if (keyData == (Keys.Alt | Keys.Right)) { GoForward(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this, environment, text => _page.Text = text.Replace("\n", "\r\n"));
            return Task.CompletedTask;
        }

        public Uri Source => CoreWebView2?.Source;
        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
        public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;
        public void GoBack() => CoreWebView2?.GoBack();
        public void GoForward() => CoreWebView2?.GoForward();

        public Color DefaultBackgroundColor
        {
            get => _page.BackColor;
            set => _page.BackColor = value;
        }
    }
}
