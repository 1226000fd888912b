/*
 * Wraps one typeface together with a deferred source of its file bytes, so a single object serves
 * both measuring text and embedding in a PDF. Family, weight and slant are read from the typeface
 * on every access. The bytes are fetched on the first read of Data and kept from then on.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Assets;

/// <summary>
/// One embedded font ready both to measure text and to write a PDF.
/// </summary>
/// <remarks>
/// One object is used for both jobs: the shaper needs the typeface and the PDF writer needs the
/// file bytes. The bytes are loaded lazily through a callback, so a registry holding many faces
/// does not keep every file in memory.
/// </remarks>
public sealed class ReportFont
{
    /// <summary>
    /// Holds the loader the registry passes in, for example a file read, a copy of registered data,
    /// or a read of a system typeface stream.
    /// </summary>
    private readonly Lazy<byte[]> _data;

    internal ReportFont(string id, SKTypeface typeface, Func<byte[]> data, int faceIndex, string? sourcePath = null)
    {
        Id = id;
        Typeface = typeface;
        // With ExecutionAndPublication, the loader runs at most once even if two renders read Data
        // together. An exception thrown by the loader is cached and rethrown on every later read.
        _data = new Lazy<byte[]>(data, LazyThreadSafetyMode.ExecutionAndPublication);
        FaceIndex = faceIndex;
        SourcePath = sourcePath;
    }

    /// <summary>Stable within one registry; resolution results are cached under their id.</summary>
    public string Id { get; }

    /// <summary>Shaping, line breaking and glyph metrics go through this.</summary>
    public SKTypeface Typeface { get; }

    /// <summary>Family name, for the picker and for diagnostics.</summary>
    public string Family => Typeface.FamilyName;

    /// <summary>CSS weight 100–900.</summary>
    public int Weight => Typeface.FontStyle.Weight;

    /// <summary>Italic or oblique.</summary>
    public bool Italic => Typeface.FontStyle.Slant != SKFontStyleSlant.Upright;

    /// <summary>The exact file bytes, for embedding.</summary>
    public byte[] Data => _data.Value;

    /// <summary>For a .ttc collection; always 0 for a single .ttf.</summary>
    public int FaceIndex { get; }

    /// <summary>Where the face came from. <c>null</c> for system fallbacks and fonts registered from data.</summary>
    public string? SourcePath { get; }

    /// <summary>
    /// Whether this face can draw a scalar value at all, so a glyph the face lacks falls through
    /// to a fallback instead of silently drawing as <c>.notdef</c>.
    /// </summary>
    public bool HasGlyph(int codepoint) => Typeface.GetGlyph(codepoint) != 0;

    /// <summary>
    /// Returns the id the registry assigned, such as family, weight and slant joined by slashes.
    /// </summary>
    public override string ToString() => Id;
}
