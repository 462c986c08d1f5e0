/*
 * Groups the product's identifying strings as compile-time constants, so their literal values are
 * inlined wherever referenced and changing one requires recompiling those callers.
 */
namespace EGovViewer;

/// <summary>
/// アプリ内で表示する製品情報の定数。
/// </summary>
internal static class ProductInfo
{
    public const string ProductName = "eGovViewer";
    public const string Description = "e-Gov の電子公文書・電子通達 ZIP を表示し、印刷・PDF 保存します。";
    public const string CompanyName = "架空商事株式会社";
    public const string AuthorName = "山田太郎";
    public const string WebSiteUrl = "https://vendor.example";
    public const string Copyright = "Copyright (C) 2026 架空商事株式会社";
}
