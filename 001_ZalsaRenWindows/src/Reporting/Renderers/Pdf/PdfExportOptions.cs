/*
 * Holds the metadata and the choices that decide how a rendered report becomes its final PDF:
 * bookmarks, page boxes, encryption, PDF/A and raster density. Validate must be called before
 * export so that mutually exclusive choices are rejected up front.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>
/// What to do with a document before it is written to disk.
/// </summary>
/// <remarks>
/// Every field has a default: bookmarks and page boxes on, no encryption, no PDF/A.
/// </remarks>
public sealed record PdfExportOptions
{
    public string Title { get; init; } = string.Empty;

    public string Author { get; init; } = string.Empty;

    public string Subject { get; init; } = string.Empty;

    public string Keywords { get; init; } = string.Empty;

    /// <summary>Recorded as the creating application in the document information.</summary>
    public string Creator { get; init; } = "ZalsaRen";

    /// <summary>
    /// Produce a PDF/A-1b archival file.
    /// </summary>
    public bool PdfA { get; init; }

    /// <summary>Password protection. Null leaves the file readable on open.</summary>
    public PdfEncryption? Encryption { get; init; }

    /// <summary>Add bookmarks to the document.</summary>
    public bool Bookmarks { get; init; } = true;

    /// <summary>
    /// Copy the computed page geometry onto the PDF as named boxes.
    /// </summary>
    public bool PrintBoxes { get; init; } = true;

    /// <summary>
    /// Rasterisation density for effects that cannot be vector.
    /// </summary>
    public float RasterDpi { get; init; } = 300;

    /// <summary>
    /// Throws an ArgumentException when PdfA is set and Encryption is non-null at the same time.
    /// Every other combination passes, including a null or empty Title.
    /// </summary>
    internal void Validate()
    {
        if (PdfA && Encryption is not null)
        {
            throw new ArgumentException("A PDF/A file cannot be password-protected. Choose one or the other.");
        }
    }
}
