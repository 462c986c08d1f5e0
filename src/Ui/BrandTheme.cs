/*
 * Supplies a fixed dark palette parsed from hex strings once at type initialization, and builds
 * fonts from the first constructible family in an ordered candidate list. Each CreateFont call
 * returns a new Font that the caller owns and must dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EGovViewer.Ui;

/// <summary>
/// 日本語 UI 向けの、アプリ内専用のテーマ定義（配色とフォント）。
/// </summary>
internal static class BrandTheme
{
    public static readonly Color Background = ColorTranslator.FromHtml("#0A0F1E");
    public static readonly Color Surface = ColorTranslator.FromHtml("#111827");
    public static readonly Color Border = ColorTranslator.FromHtml("#1E3058");
    public static readonly Color Accent = ColorTranslator.FromHtml("#00D4FF");
    public static readonly Color AccentForeground = ColorTranslator.FromHtml("#0A0F1E");
    public static readonly Color AccentDim = ColorTranslator.FromHtml("#00A8CC");
    public static readonly Color TextStrong = ColorTranslator.FromHtml("#FFFFFF");
    public static readonly Color TextPrimary = ColorTranslator.FromHtml("#CDD5E0");
    public static readonly Color TextMuted = ColorTranslator.FromHtml("#6B7A99");

    /// <summary>
    /// Order is preference: the first name that resolves wins, so earlier entries shadow later
    /// ones.
    /// </summary>
    private static readonly string[] FontCandidates = ["Noto Sans JP", "Noto Sans CJK JP", "Yu Gothic UI", "Meiryo UI", "メイリオ", "MS UI Gothic"];

    public static Font CreateFont(float size, FontStyle style = FontStyle.Regular)
    {
        foreach (var candidate in FontCandidates)
        {
            if (IsInstalled(candidate))
            {
                return new Font(candidate, size, style, GraphicsUnit.Point);
            }
        }

        // Reached only when no candidate resolves, keeping the requested size and style.
        return new Font(Control.DefaultFont.FontFamily, size, style, GraphicsUnit.Point);
    }

    private static bool IsInstalled(string familyName)
    {
        try
        {
            // A name that cannot be resolved makes this throw ArgumentException; the probe is
            // disposed at once because only success matters.
            using var family = new FontFamily(familyName);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
