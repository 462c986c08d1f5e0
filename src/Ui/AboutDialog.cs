using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EGovViewer.Ui;

/// <summary>
/// バージョン情報ダイアログ。ProductInfo の内容を BrandTheme の配色とフォントで表示する。
/// </summary>
internal static class AboutDialog
{
    public static void Show(IWin32Window owner, string productName, string description, Assembly assembly)
    {
        // The fonts are shared by all the labels and disposed only when Show returns; ShowDialog
        // blocks until the dialog closes, so they outlive every control that uses them.
        using var titleFont = BrandTheme.CreateFont(16f, FontStyle.Bold);
        using var textFont = BrandTheme.CreateFont(9.5f);
        using var smallFont = BrandTheme.CreateFont(8.5f);
        using var dialog = new Form
        {
            Text = "バージョン情報",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(440, 300),
            BackColor = BrandTheme.Background,
            Padding = new Padding(12),
        };

        // The outer panel's one-pixel padding lets its Border colour show around the surface panel
        // as a thin frame.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = BrandTheme.Border, Padding = new Padding(1) };
        var surface = new Panel { Dock = DockStyle.Fill, BackColor = BrandTheme.Surface, Padding = new Padding(16, 12, 16, 12) };
        panel.Controls.Add(surface);

        var link = new LinkLabel
        {
            Text = ProductInfo.WebSiteUrl,
            Font = textFont,
            LinkColor = BrandTheme.Accent,
            ActiveLinkColor = BrandTheme.AccentDim,
            AutoSize = true,
        };
        link.LinkClicked += (s, e) =>
        {
            // The shell opens the link in the default browser, and a failure is reported through
            // Program.ShowError instead of escaping the click handler.
            try { Process.Start(new ProcessStartInfo(ProductInfo.WebSiteUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Program.ShowError(ex); }
        };

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            BackColor = BrandTheme.Accent,
            ForeColor = BrandTheme.AccentForeground,
            Font = textFont,
            Width = 96,
            Dock = DockStyle.Right,
        };
        ok.FlatAppearance.BorderColor = BrandTheme.Accent;

        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        lines.Controls.Add(Line(productName, titleFont, BrandTheme.TextStrong));
        lines.Controls.Add(Line("バージョン " + assembly.GetName().Version, textFont, BrandTheme.TextPrimary));
        lines.Controls.Add(Line(description, textFont, BrandTheme.TextPrimary));
        lines.Controls.Add(Line(ProductInfo.CompanyName + "　" + ProductInfo.AuthorName, smallFont, BrandTheme.TextMuted));
        lines.Controls.Add(Line(ProductInfo.Copyright, smallFont, BrandTheme.TextMuted));
        lines.Controls.Add(link);

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        buttons.Controls.Add(ok);
        // Docking follows the control collection in reverse, so buttons, added last, takes the
        // bottom strip first and lines fills the rest; swapping these two Adds would let the list
        // cover the button.
        surface.Controls.Add(lines);
        surface.Controls.Add(buttons);
        dialog.Controls.Add(panel);
        dialog.AcceptButton = ok;
        // With the same button as cancel button, Esc also closes the dialog, and both ways return
        // OK.
        dialog.CancelButton = ok;
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// A height of 0 in MaximumSize lets an AutoSize label grow downward but wrap at 380 pixels,
    /// just inside the 382 left over: 440 minus 2×12 form padding, 2×1 frame and 2×16 surface
    /// padding.
    /// </summary>
    private static Label Line(string text, Font font, Color color) => new Label
    {
        Text = text,
        Font = font,
        ForeColor = color,
        AutoSize = true,
        MaximumSize = new Size(380, 0),
        Margin = new Padding(0, 0, 0, 8),
    };
}
