/*
 * Builds a HarfBuzz font from the same typeface data SkiaSharp reads for a report font, fixed at
 * 512 units per em and using the font's own OpenType tables for metrics. It also holds a feature
 * list that turns off the four ligature kinds. The instance owns that font until Dispose.
 */
using HarfBuzzSharp;
using ZalsaRen.Windows.Reporting.Core.Assets;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Font = HarfBuzzSharp.Font;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// Shapes text with OpenType shaping through HarfBuzz, with ligatures switched off so the measure and
/// the drawing agree.
/// </summary>
public sealed class TextShaper : IDisposable
{
    /// <summary>Fonts are shaped at this many units per em, whatever the font's own design size is.</summary>
    private const int Scale = 512;

    private static readonly Feature[] NoLigatures =
    [
        Feature.Parse("liga=0"), Feature.Parse("clig=0"), Feature.Parse("dlig=0"), Feature.Parse("hlig=0")
    ];

    private readonly Font _font;

    public TextShaper(ReportFont font)
    {
        //    read through SkiaSharp, the engine the drawing itself uses, so the measure and the drawing
        //    work from the same font data
        var asset = font.Typeface.OpenStream(out int faceIndex)
            ?? throw new InvalidOperationException($"The font '{font.Id}' cannot be read for shaping.");

        using var blob = asset.ToHarfBuzzBlob();
        // A memory-backed stream is released by the blob; any other stream was copied and is done with.
        if (asset.GetMemoryBase() == IntPtr.Zero) asset.Dispose();
        using var face = new Face(blob, faceIndex) { Index = faceIndex, UnitsPerEm = font.Typeface.UnitsPerEm };

        _font = new Font(face);
        // Positions come back in 1/512 em units, so a glyph advance of 256 at 12 pt is half an em,
        // 6 pt.
        _font.SetScale(Scale, Scale);
        // Glyph metrics are read from the font's own OpenType tables rather than from host
        // callbacks.
        _font.SetFunctionsOpenType();
    }

    /// <summary>
    /// Shapes one run at <paramref name="size"/> points: glyph ids, their UTF-8 clusters, their
    /// positions from the run's start (y down) and the run's advance.
    /// </summary>
    public ShapeResult Shape(string text, float size)
    {
        using var buffer = new HarfBuzzSharp.Buffer();
        // UTF-8 input makes each cluster a byte offset into the run, as the layouter expects.
        buffer.AddUtf8(text);
        buffer.GuessSegmentProperties();
        _font.Shape(buffer, NoLigatures);

        var infos = buffer.GlyphInfos;
        var placements = buffer.GlyphPositions;
        var scale = size / Scale;
        var glyphs = new ushort[infos.Length];
        var clusters = new uint[infos.Length];
        var positions = new SKPoint[infos.Length];
        var pen = 0f;
        for (var i = 0; i < infos.Length; i++)
        {
            glyphs[i] = (ushort)infos[i].Codepoint;
            clusters[i] = infos[i].Cluster;
            // HarfBuzz measures y upwards; the page measures it downwards.
            positions[i] = new SKPoint(pen + placements[i].XOffset * scale, -placements[i].YOffset * scale);
            pen += placements[i].XAdvance * scale;
        }
        return new ShapeResult(glyphs, clusters, positions, pen);
    }

    public void Dispose() => _font.Dispose();
}
