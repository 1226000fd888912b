/*
 * Result records that report the pages, bookmarks and subset fonts of a single export, and the
 * files and pages of a split export.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

public sealed record PdfExportResult(int PageCount, int BookmarkCount, int SubsetFonts);

/// <summary>What a split export produced.</summary>
public sealed record SplitExportResult(IReadOnlyList<string> Files, int PageCount)
{
    public int FileCount => Files.Count;
}
