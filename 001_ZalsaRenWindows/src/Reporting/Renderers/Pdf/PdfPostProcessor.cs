/*
 * Rewrites a rendered PDF into its final form in one pass: it opens the input, sets bleed and trim
 * boxes, builds the bookmark tree, applies password settings and saves to the output path. When
 * PDF/A is requested, the source XMP packet is captured before the rewrite and written into the
 * saved file afterwards, so it must be read from inputPath first.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>
/// Adds what the vector canvas cannot: bookmarks, page boxes, encryption.
/// </summary>
/// <remarks>
/// All three are applied in one open/save. For PDF/A the source document's XMP
/// metadata is written back into the saved file afterwards.
/// </remarks>
internal static class PdfPostProcessor
{
    /// <summary>
    /// One bookmark: a title, a zero-based page index and nested child bookmarks.
    /// </summary>
    public sealed record OutlineEntry(
        string Title, int PageIndex, IReadOnlyList<OutlineEntry> Children);

    public static void Apply(
        string inputPath, string outputPath,
        IReadOnlyList<OutlineEntry> outline,
        IReadOnlyList<float>? bleedPerPage,
        PdfEncryption? encryption, bool pdfA)
    {
        // Read before the document is opened for modification, so the packet is the source
        // document's own.
        var xmp = pdfA ? ReadXmp(inputPath) : null;

        using (var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify))
        {
            if (bleedPerPage is not null)
            {
                // Stops at whichever is shorter, the page count or the bleed list, so extra
                // entries on either side are ignored.
                for (var p = 0; p < document.PageCount && p < bleedPerPage.Count; p++)
                {
                    var bleed = bleedPerPage[p];
                    // Zero or negative bleed leaves that page's boxes unchanged.
                    if (bleed <= 0)
                    {
                        continue;
                    }

                    var page = document.Pages[p];
                    var width = page.Width.Point;
                    var height = page.Height.Point;

                    // Bleed is symmetric, so the trim rectangle is the page inset
                    // by the same amount on all four sides.
                    page.BleedBox = new PdfRectangle(new XPoint(0, 0), new XPoint(width, height));
                    // Example: a 595 by 842 point page with bleed 9 gets a bleed box of
                    // (0,0)-(595,842) and a trim box of (9,9)-(586,833).
                    page.TrimBox = new PdfRectangle(new XPoint(bleed, bleed), new XPoint(width - bleed, height - bleed));
                }
            }

            foreach (var entry in outline)
            {
                AddOutline(document, document.Outlines, entry);
            }

            if (outline.Count > 0)
            {
                // Makes viewers open with the bookmark pane shown.
                document.PageMode = PdfPageMode.UseOutlines;
            }

            if (encryption is not null)
            {
                var security = document.SecuritySettings;
                security.UserPassword = encryption.UserPassword;
                // A null or empty owner password is replaced with 16 random bytes as 32 hex
                // characters, so nobody knows the owner password.
                security.OwnerPassword = string.IsNullOrEmpty(encryption.OwnerPassword)
                    ? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
                    : encryption.OwnerPassword;

                security.PermitPrint = encryption.AllowPrinting;
                // Full-quality printing follows the same flag as ordinary printing.
                security.PermitFullQualityPrint = encryption.AllowPrinting;
                security.PermitExtractContent = encryption.AllowCopying;
                // A single editing flag grants modification, annotations, form filling and page
                // assembly together.
                security.PermitModifyDocument = encryption.AllowEditing;
                security.PermitAnnotations = encryption.AllowEditing;
                security.PermitFormsFill = encryption.AllowEditing;
                security.PermitAssembleDocument = encryption.AllowEditing;

                if (encryption.Strength == PdfEncryptionStrength.Aes128Compatible)
                {
                    document.SecurityHandler.SetEncryptionToV4UsingAES(true);
                }
                else
                {
                    document.SecurityHandler.SetEncryptionToV5(true);
                }
            }

            document.Save(outputPath);
        }

        if (xmp is not null)
        {
            // Runs after the using block, so it works on the file that has been saved and closed.
            IncrementalUpdate.ReplaceMetadata(outputPath, xmp);
        }
    }

    private static void AddOutline(PdfDocument document, PdfOutlineCollection parent, OutlineEntry entry)
    {
        // An entry whose page index is out of range is skipped together with all of its children.
        if (entry.PageIndex < 0 || entry.PageIndex >= document.PageCount)
        {
            return;
        }

        var outline = parent.Add(entry.Title, document.Pages[entry.PageIndex], false);
        foreach (var child in entry.Children)
        {
            AddOutline(document, outline.Outlines, child);
        }
    }

    /// <summary>
    /// The raw XMP packet from the source document, unchanged, or null if it has none.
    /// </summary>
    private static byte[]? ReadXmp(string path)
    {
        // Import mode is enough here because the document is only read.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var metadata = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
        return metadata?.Stream?.UnfilteredValue;
    }
}
