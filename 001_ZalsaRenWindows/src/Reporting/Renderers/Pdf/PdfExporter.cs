/*
 * Writes laid-out documents to PDF in two steps. Skia's PDF canvas draws every page through
 * SkiaPainter into a temporary file, each glyph run in a face cut down to what the document uses
 * (SubsettingTypefaces), with the metadata and the PDF/A choice of the options. PdfPostProcessor
 * then adds what that canvas cannot, one bookmark per document, the bleed and trim boxes and the
 * password settings, and writes the final file. ExportSeparate does the same once per document,
 * into a folder.
 */
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Renderers.Skia;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>Exports laid-out documents as PDF files.</summary>
public static class PdfExporter
{
    /// <summary>
    /// Writes every page of <paramref name="documents"/> to one PDF at <paramref name="path"/>.
    /// <paramref name="progress"/> is told the number of pages written so far.
    /// </summary>
    public static PdfExportResult Export(IReadOnlyList<LaidOutDocument> documents, string path, PdfExportOptions options,
        IProgress<int>? progress = null, CancellationToken token = default)
    {
        options.Validate();

        var draft = Path.Combine(Path.GetTempPath(), "zalsaren-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var outline = new List<PdfPostProcessor.OutlineEntry>();
            var bleeds = new List<float>();
            int subsets;
            using (var typefaces = new SubsettingTypefaces())
            {
                using (var stream = new SKFileWStream(draft))
                using (var pdf = SKDocument.CreatePdf(stream, Metadata(options)))
                {
                    foreach (var document in documents)
                    {
                        if (document.Pages.Count == 0)
                            continue;
                        // Each document's bookmark leads to its first page.
                        outline.Add(new PdfPostProcessor.OutlineEntry(
                            string.IsNullOrWhiteSpace(document.Title) ? $"{outline.Count + 1}" : document.Title, bleeds.Count, []));

                        foreach (var page in document.Pages)
                        {
                            token.ThrowIfCancellationRequested();
                            var canvas = pdf.BeginPage(page.Width, page.Height);
                            SkiaPainter.Paint(canvas, page, typefaces);
                            pdf.EndPage();
                            bleeds.Add(page.Bleed);
                            progress?.Report(bleeds.Count);
                        }
                    }
                    pdf.Close();
                }
                subsets = typefaces.SubsetsCreated;
            }

            var bookmarks = options.Bookmarks ? outline : [];
            PdfPostProcessor.Apply(draft, path, bookmarks, options.PrintBoxes ? bleeds : null, options.Encryption, options.PdfA);
            return new PdfExportResult(bleeds.Count, bookmarks.Count, subsets);
        }
        finally
        {
            File.Delete(draft);
        }
    }

    /// <summary>
    /// Writes each document to its own PDF in <paramref name="folder"/>, named after its file name
    /// or title. <paramref name="progress"/> is told the number of documents written so far.
    /// </summary>
    public static SplitExportResult ExportSeparate(IReadOnlyList<LaidOutDocument> documents, string folder, PdfExportOptions options,
        IProgress<int>? progress = null, CancellationToken token = default)
    {
        options.Validate();
        Directory.CreateDirectory(folder);

        var files = new List<string>();
        var pages = 0;
        foreach (var document in documents)
        {
            token.ThrowIfCancellationRequested();
            if (document.Pages.Count == 0)
                continue;
            var stem = ExportFileNames.Clean(document.FileName ?? document.Title ?? "", ExportFileNames.MaxLength);
            if (stem.Length == 0)
                stem = $"{files.Count + 1}";
            var path = Path.Combine(folder, stem + ".pdf");
            // A name already taken by an earlier document gets (2), (3) and so on.
            for (var n = 2; files.Contains(path, StringComparer.OrdinalIgnoreCase) || File.Exists(path); n++)
                path = Path.Combine(folder, $"{stem} ({n}).pdf");

            pages += Export([document], path, options with { Title = document.Title ?? options.Title }, null, token).PageCount;
            files.Add(path);
            progress?.Report(files.Count);
        }
        return new SplitExportResult(files, pages);
    }

    private static SKDocumentPdfMetadata Metadata(PdfExportOptions options) => new()
    {
        Title = options.Title,
        Author = options.Author,
        Subject = options.Subject,
        Keywords = options.Keywords,
        Creator = options.Creator,
        Creation = DateTime.Now,
        Modified = DateTime.Now,
        RasterDpi = options.RasterDpi,
        EncodingQuality = SKDocumentPdfMetadata.DefaultEncodingQuality,
        PdfA = options.PdfA,
    };
}
