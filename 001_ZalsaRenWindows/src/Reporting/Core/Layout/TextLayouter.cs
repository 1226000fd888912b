/*
 * Turns report text into positioned glyph runs on a page in two stages. Layout shapes each
 * newline-separated paragraph into one flat glyph list, splitting it into runs by font through
 * primary and fallback font lookup, then breaks that list into glyph-index lines and optionally
 * caps the line count with an ellipsis. Emit later places the finished block in any box: it
 * applies vertical alignment once and horizontal alignment or justification per line, and writes
 * one GlyphRunOp per same-font chunk. LayoutToFit repeats Layout at binary-searched sizes. Shapers
 * are cached per font id and live until Dispose.
 */
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using SkiaSharp;
using System.Globalization;
using System.Text;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// Paragraph layout. Shapes text into per-font glyph runs, breaks lines at
/// spaces, hyphens and slashes, and emits caller-positioned <see cref="GlyphRunOp"/>s.
/// </summary>
/// <remarks>
/// <para>
/// The line model: everything here works in glyph indices. A line is a
/// <c>[start,end)</c> range into the paragraph's glyph run, and its position
/// is <c>origin.X + x[start] + lineShift</c>. Keeping it that way means:
/// </para>
/// <list type="bullet">
/// <item><description>
/// Alignment, justification and letter-spacing are all just numbers added to
/// each glyph's authored x — none of them re-shapes.
/// </description></item>
/// <item><description>
/// An emitted run's position never depends on its neighbours, which is what
/// makes <see cref="TextBlock"/> reusable across boxes.
/// </description></item>
/// </list>
/// <para>
/// Line breaking works on the shaped positions: ask "does x[i] + advance[i] fit?",
/// and back off to the last break opportunity when it doesn't.
/// </para>
/// </remarks>
public sealed class TextLayouter : IDisposable
{
    /// <summary>
    /// Shaped on demand with the caller's spec, so it uses the same font, size and fallback as the
    /// text it ends.
    /// </summary>
    private const string EllipsisText = "…";

    /// <summary>
    /// Used only by Itemise, to look up a fallback font for codepoints the primary font lacks.
    /// </summary>
    private readonly FontRegistry _fonts;
    /// <summary>
    /// One shaper per font id, created lazily by ShaperFor and disposed in Dispose.
    /// </summary>
    private readonly Dictionary<string, TextShaper> _shapers = [];

    public TextLayouter(FontRegistry fonts) => _fonts = fonts;

    /// <summary>
    /// Shapes and breaks <paramref name="text"/>. NOT tied to a fixed box —
    /// <see cref="Emit"/> takes one afterwards, and the same block
    /// can be emitted into both its measure box and its real one.
    /// </summary>
    public TextBlock Layout(string text, TextSpec spec, float maxWidth)
    {
        // Line height comes from the font metrics scaled by LineHeight; the
        // extra leading is split evenly above and below the ascent.
        using var font = new SKFont(spec.Font.Typeface, spec.Size);
        var m = font.Metrics;
        // Natural line height scaled by LineHeight; Skia reports Ascent as negative. Example:
        // Ascent -9, Descent 3, Leading 0 and LineHeight 1.5 give height 18 and ascent 9 + (18 -
        // 12) / 2 = 12.
        var height = (m.Descent - m.Ascent + m.Leading) * spec.LineHeight;
        var ascent = -m.Ascent + (height - (m.Descent - m.Ascent + m.Leading)) / 2;

        var paragraphs = new List<Paragraph>();
        var lines = new List<Line>();
        var forced = false;

        // CRLF is collapsed first so it counts as one break. An empty piece, such as the one after
        // a trailing newline, still becomes a paragraph and a blank line.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var p = Shape(raw, spec);
            var pi = paragraphs.Count;
            paragraphs.Add(p);
            // With Wrap off the width is infinite, so only newlines split lines and nothing can be
            // forced.
            forced |= BreakLines(p, pi, spec.Wrap ? maxWidth : float.PositiveInfinity, lines);
        }

        var truncated = false;
        if (spec.MaxLines is { } max && max > 0 && lines.Count > max)
        {
            var cut = lines[max - 1];
            lines.RemoveRange(max - 1, lines.Count - (max - 1));
            lines.Add(WithEllipsis(paragraphs[cut.Paragraph], cut, spec, maxWidth));
            truncated = true;
        }

        return new TextBlock(spec, paragraphs, lines, height, ascent, forced, truncated);
    }

    /// <summary>
    /// Shrinks from <see cref="TextSpec.Size"/> towards <paramref name="minSize"/>
    /// until the block's <i>measured</i> size fits <paramref name="box"/>.
    /// Width overflow counts as a non-fit even at <paramref name="minSize"/>:
    /// the block comes back at the floor and the caller sees the overflow.
    /// </summary>
    public TextBlock LayoutToFit(string text, TextSpec spec, SKSize box, float minSize)
    {
        // A small tolerance absorbs float rounding in the measured size.
        bool Fits(TextBlock t) =>
            !t.ForcedBreak && !t.Truncated &&
            t.Height <= box.Height + 0.01f &&
            t.Width <= box.Width + 0.01f;
        // Every trial wraps at the box width, so a smaller size fits more per line as well as
        // using less height.
        var width = box.Width;

        var at = Layout(text, spec, width);
        // A minSize at or above the spec size leaves nothing to search, so the full-size block is
        // returned even when it overflows.
        if (Fits(at) || minSize >= spec.Size)
            return at;

        float lo = minSize, hi = spec.Size;
        TextBlock? best = null;
        // Bisection keeps lo as the largest size known to fit. From 12 down to 6, seven halvings
        // shrink the gap to 0.047, below 0.05, so the cap of 10 only matters for ranges wider than
        // 51.2.
        for (var i = 0; i < 10 && hi - lo > 0.05f; i++)
        {
            var mid = (lo + hi) / 2;
            var block = Layout(text, spec with { Size = mid }, width);
            if (Fits(block))
            {
                best = block;
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        // When no trial fit, the floor size is returned even though it may still overflow.
        return best ?? Layout(text, spec with { Size = minSize }, width);
    }

    /// <summary>
    /// Places a laid-out <paramref name="block"/> into <paramref name="box"/>
    /// using the block's own spec for alignment.
    /// </summary>
    public void Emit(RenderPage page, TextBlock block, SKRect box)
    {
        // Vertical placement is done once for the whole block;
        // horizontal placement happens per line.
        var spec = block.Spec;
        var top = spec.VerticalAlign switch
        {
            VerticalAlign.Middle => box.Top + (box.Height - block.Height) / 2,
            VerticalAlign.Bottom => box.Bottom - block.Height,
            _ => box.Top,
        };

        for (var li = 0; li < block.Lines.Count; li++)
        {
            var line = block.Lines[li];
            var p = block.Paragraphs[line.Paragraph];
            // Each line's baseline is one LineHeight below the previous one.
            var baseline = top + block.Ascent + li * block.LineHeight;

            // ---- horizontal slack distribution -------------------------
            var extra = 0f; // per space
            var x0 = box.Left;
            switch (spec.Align)
            {
                case HorizontalAlign.Center: x0 += (box.Width - line.Width) / 2; break;
                case HorizontalAlign.Right: x0 += box.Width - line.Width; break;
                case HorizontalAlign.Justify:
                    // Paragraph-final lines and ellipsised lines stay ragged-right.
                    if (!line.EndsParagraph && !line.Ellipsis)
                    {
                        var spaces = 0;
                        for (var q = line.Start; q < line.End; q++)
                        {
                            // ByteAt is the first UTF-8 byte of a glyph's cluster; an ASCII space
                            // byte never occurs inside a multi-byte sequence.
                            if (p.ByteAt(q) == ' ')
                                spaces++;
                        }
                        if (spaces > 0)
                            extra = Math.Max(0, (box.Width - line.Width) / spaces);
                    }
                    break;
            }

            // Subtracting the first glyph's paragraph x makes every line start at x0, whatever its
            // offset in the paragraph.
            var lineX0 = line.End > line.Start ? p.Glyphs[line.Start].X : 0;
            float shift = 0f; // justification accumulates per space, left to right
            var penX = x0;

            // Font-homogeneous chunks become one GlyphRunOp each.
            // In practice that's one chunk per fallback-font boundary.
            var chunkStart = line.Start;
            // Runs one past End so the final chunk is flushed. The short-circuit means Glyphs[g]
            // is read only while g < End, and a new chunk starts whenever the font object changes.
            for (var g = line.Start; g <= line.End; g++)
            {
                if (g == line.End ||
                    !ReferenceEquals(p.Glyphs[g].Font, p.Glyphs[chunkStart].Font))
                {
                    if (g > chunkStart)
                    {
                        penX = EmitRun(
                            page, p,
                            start: chunkStart, end: g, spec,
                            origin: new SKPoint(x0, baseline), lineX0: lineX0, ref shift, extra);
                        chunkStart = g;
                    }
                }
            }

            if (line.Ellipsis)
            {
                // penX is the right edge of the last emitted run, so the ellipsis follows the last
                // surviving glyph.
                EmitEllipsis(page, spec, new SKPoint(penX, baseline));
            }
        }
    }

    /// <summary>
    /// Copies glyph ids and line-relative positions for [start,end) into a GlyphRunOp and returns
    /// the pen x after the last glyph. shift is passed by ref so justification carries across font
    /// chunks.
    /// </summary>
    private float EmitRun(RenderPage page, Paragraph p,
        int start, int end,
        TextSpec spec, SKPoint origin, float lineX0, ref float shift, float extraPerSpace)
    {
        var count = end - start;
        var glyphs = new ushort[count];
        var positions = new SKPoint[count];
        var w = origin.X;
        var spanStart = p.Glyphs[start].ByteOffset;
        // The byte span runs from this run's first cluster to the cluster of the glyph after the
        // run, or to the paragraph end.
        var spanEnd = end < p.Glyphs.Count ? p.Glyphs[end].ByteOffset : p.Utf8.Length;
        // Keeps the span length non-negative when the next glyph's offset is lower than the first
        // glyph's.
        if (spanEnd < spanStart)
            (spanStart, spanEnd) = (spanEnd, spanStart);
        var span = p.Utf8.AsSpan(spanStart, spanEnd - spanStart).ToArray();
        var clusters = new uint[count];
        for (var i = 0; i < count; i++)
        {
            var gl = p.Glyphs[start + i];
            glyphs[i] = gl.Id;
            // Positions are relative to origin: the paragraph x minus the line start, plus the
            // justification shift gathered so far.
            positions[i] = new SKPoint(gl.X - lineX0 + shift, gl.Y);
            // Overwritten on every glyph, so the returned value is the end of the last glyph.
            w = origin.X + positions[i].X + gl.Advance;
            // Added after a space, so the space itself keeps its place and everything to its right
            // moves.
            if (extraPerSpace > 0 && p.Utf8[gl.ByteOffset] == (byte)' ')
                shift += extraPerSpace;

            // Clusters are made relative to the span and clamped into it, so every value indexes a
            // byte the op holds.
            clusters[i] = (uint)Math.Clamp(
                gl.ByteOffset - spanStart, 0, Math.Max(0, span.Length - 1));
        }
        page.Ops.Add(new GlyphRunOp(
            p.Glyphs[start].Font, spec.Size,
            glyphs, positions, span, clusters, origin, spec.Color));
        return w;
    }

    private void EmitEllipsis(RenderPage page, TextSpec spec, SKPoint origin)
    {
        var p = Shape(EllipsisText, spec);
        if (p.Glyphs.Count == 0)
            return;
        // The ellipsis sits right after the last glyph that fit.
        var shift = 0f;
        // lineX0 set to the first glyph's x puts the ellipsis exactly at origin.
        EmitRun(page, p, 0, p.Glyphs.Count, spec,
            origin, lineX0: p.Glyphs[0].X, ref shift, extraPerSpace: 0);
    }

    /// <summary>
    /// Shapes <paramref name="text"/> run by run, one run per font. Each glyph
    /// keeps the offset of its cluster in the paragraph's UTF-8 bytes, so the
    /// offsets handed to <see cref="GlyphRunOp"/> index <see cref="System.Text.Encoding.UTF8"/>
    /// directly and no character/byte pairing is needed downstream.
    /// </summary>
    internal Paragraph Shape(string text, TextSpec spec)
    {
        // The whole paragraph's UTF-8 is kept; glyph byte offsets index into this array.
        var utf8 = Encoding.UTF8.GetBytes(text);
        var glyphs = new List<Glyph>(text.Length);
        // Empty text gives a paragraph with no glyphs, which BreakLines still turns into a blank
        // line.
        if (text.Length == 0)
            return new Paragraph(utf8, glyphs);

        var penX = 0f;

        foreach (var (font, runStart, runEnd) in Itemise(text, spec.Font))
        {
            var run = text.Substring(runStart, runEnd - runStart);
            // Byte count of the text before this run; added to each cluster, it turns run-relative
            // clusters into paragraph offsets.
            var utf8Base = Encoding.UTF8.GetByteCount(text.AsSpan(0, runStart));
            var c = ShaperFor(font).Shape(run, spec.Size);
            var count = c.Glyphs.Length;
            for (var i = 0; i < count; i++)
            {
                // Letter-spacing is added after every glyph of the run.
                var x0 = c.Positions[i].X;
                // A glyph's advance is the gap to the next glyph's position, or to the run width
                // for the last glyph.
                var x1 = i + 1 < count ? c.Positions[i + 1].X : c.Width;
                // Example: letter-spacing 1 and shaped x 0, 5, 10 with width 15 give x 0, 6, 12,
                // each advance 6, and penX moves on by 18.
                glyphs.Add(new Glyph(
                    font, c.Glyphs[i],
                    penX + x0 + i * spec.LetterSpacing, c.Positions[i].Y,
                    x1 - x0 + spec.LetterSpacing,
                    utf8Base + (int)c.Clusters[i]));
            }
            penX += c.Width + count * spec.LetterSpacing;
        }

        return new Paragraph(utf8, glyphs);
    }

    /// <summary>
    /// Splits into maximal runs sharing one font. <paramref name="primary"/>
    /// wins for any codepoint it has a glyph for; otherwise the registry's
    /// fallback chain is walked, and a codepoint with no face anywhere (e.g.
    /// an emoji) gets the primary's <c>.notdef</c> and renders as a tofu box
    /// — fail loudly, not silently dropping characters. A combining mark
    /// (GC ∈ {Mn, Me}) and whitespace ride along with the current run.
    /// </summary>
    private IEnumerable<(ReportFont Font, int Start, int End)> Itemise(string text, ReportFont primary)
    {
        // Null until the first codepoint; that codepoint always goes through the
        // primary-then-fallback choice.
        ReportFont? current = null;
        var runStart = 0;
        var i = 0;
        while (i < text.Length)
        {
            var isPair = char.IsSurrogatePair(text, i);
            var cp = isPair ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            var width = isPair ? 2 : 1;
            ReportFont chosen;
            // Whitespace and combining marks stay in the current run even when another font has
            // them, so spaces and accents don't split runs. The whitespace test covers only BMP
            // codepoints.
            if (current is not null &&
                (cp <= char.MaxValue && char.IsWhiteSpace((char)cp)
                || IsCombiningMark(cp) || current.HasGlyph(cp)))
            {
                chosen = current;
            }
            else
            {
                // With no fallback found, the primary font is chosen, so the character stays in
                // the primary run instead of being dropped.
                chosen = primary.HasGlyph(cp)
                    ? primary
                    : _fonts.FallbackFor(primary, cp) ?? primary;
            }

            if (current is null)
            {
                current = chosen;
            }
            else if (!ReferenceEquals(chosen, current))
            {
                // A run ends just before the first code unit that needs a different font object.
                yield return (current, runStart, i);
                current = chosen;
                runStart = i;
            }

            i += width;
        }

        // Flushes the last run; empty text yields nothing.
        if (current is not null)
            yield return (current, runStart, text.Length);
    }

    /// <summary>
    /// Codepoints above the BMP are never treated as combining marks.
    /// </summary>
    private static bool IsCombiningMark(int cp)
    {
        if (cp > char.MaxValue)
            return false;
        var cat = char.GetUnicodeCategory((char)cp);
        return cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Caches by font.Id, so two font objects with the same id share one shaper.
    /// </summary>
    private TextShaper ShaperFor(ReportFont font) =>
        _shapers.TryGetValue(font.Id, out var s) ? s : _shapers[font.Id] = new TextShaper(font);

    /// <summary>
    /// Breaks one paragraph's glyph run into lines of at most
    /// <paramref name="maxWidth"/>. Returns whether any break happened at an
    /// arbitrary glyph rather than an opportunity.
    ///
    /// Width here is <c>x[n]−x[0]</c> over the glyphs actually in the line,
    /// including the letter-spacing already folded into those positions.
    /// A <c>+0.01f</c> absorbs float rounding.
    /// </summary>
    private static bool BreakLines(
        Paragraph p, int paragraphIndex, float maxWidth, List<Line> lines)
    {
        // Each loop pass emits one line starting at glyph `start` and moves `start` past it.
        var g = p.Glyphs;
        if (g.Count == 0)
        {
            // A paragraph with no glyphs still occupies a line (blank lines in
            // a wrapped text box are significant).
            lines.Add(new Line(paragraphIndex, 0, 0, 0, EndsParagraph: true, Ellipsis: false));
            return false;
        }

        var forced = false;
        var start = 0;
        while (start < g.Count)
        {
            // The byte under each glyph is what break opportunities are found
            // by; glyph indices are what lines are.
            var lastWs = -1;   // glyph index of the last space seen
            var lastHyphen = -1;
            int i;
            // Spaces are never tested for overflow, so a space hanging past the width stays in the
            // line and MakeLine trims it later.
            for (i = start; i < g.Count; i++)
            {
                var b = p.ByteAt(i);
                var isSpace = b == ' ';
                // Width is measured from the line's first glyph to the right edge of glyph i.
                if (!isSpace && g[i].X + g[i].Advance - g[start].X > maxWidth + 0.01f && i > start)
                    break; // `i > start`: an oversize first glyph still gets a line
                if (isSpace)
                    lastWs = i;
                // A hyphen or slash allows a break right after itself.
                else if (b is (byte)'-' or (byte)'/') lastHyphen = i;
            }
            // The scan reached the end of the paragraph, so the rest is its last line.
            if (i >= g.Count)
            {
                lines.Add(MakeLine(p, paragraphIndex, start, g.Count, endsParagraph: true));
                break;
            }

            // `lastWs > start` rather than `>= 0`: a space at the very start
            // of the line would emit a zero-glyph line.
            var brk = Math.Max(lastWs, lastHyphen);
            // A space break ends the line before the space. Example: "ab cd" with room for four
            // glyphs breaks at glyph 2, giving line [0,2) with the next line at 3.
            if (brk >= start && brk == lastWs && lastWs > start)
            {
                lines.Add(MakeLine(p, paragraphIndex, start, lastWs, endsParagraph: false));
                start = lastWs + 1;
            }
            // A hyphen breaks *after* itself; a hyphen as the last glyph is
            // no break at all.
            else if (brk >= start && brk == lastHyphen && lastHyphen + 1 < g.Count)
            {
                lines.Add(MakeLine(p, paragraphIndex, start, lastHyphen + 1, endsParagraph: false));
                start = lastHyphen + 1;
            }
            else
            {
                // No opportunity inside the width: break at a glyph boundary.
                // `i > start` guaranteed above, otherwise this would loop.
                forced = true;
                // i is the first glyph that overflowed, so the line ends just before it and the
                // next line starts on it.
                lines.Add(MakeLine(p, paragraphIndex, start, i, endsParagraph: false));
                start = i;
            }
            // The next line never starts on a space.
            while (start < g.Count && p.ByteAt(start) == ' ') start++;
        }

        // True if any line in this paragraph had to be cut at a glyph with no break opportunity.
        return forced;
    }

    /// <summary>
    /// Builds a line whose Width excludes trailing spaces, so alignment and justification ignore
    /// them.
    /// </summary>
    private static Line MakeLine(Paragraph p, int paragraphIndex, int start, int end, bool endsParagraph)
    {
        // Trailing spaces are trimmed from the line and from its width.
        var trimmedEnd = end;
        while (trimmedEnd > start && p.ByteAt(trimmedEnd - 1) == ' ')
            trimmedEnd--;
        // A line of only spaces gets width 0 and an empty range.
        var width = trimmedEnd > start
            ? p.Glyphs[trimmedEnd - 1].X + p.Glyphs[trimmedEnd - 1].Advance - p.Glyphs[start].X
            : 0;
        return new Line(paragraphIndex, start, trimmedEnd, width, endsParagraph, false);
    }

    /// <summary>
    /// Replaces whatever's needed at the end of <paramref name="line"/> with
    /// an ellipsis. Works on the same glyph indices the break did: pop glyphs
    /// and then trailing spaces from the end until the ellipsis fits, then let
    /// the emitter continue the ellipsis's pen from where the surviving glyphs end.
    /// </summary>
    private Line WithEllipsis(Paragraph p, Line line, TextSpec spec, float maxWidth)
    {
        var ell = Shape(EllipsisText, spec);
        // The ellipsis width is the sum of its glyph advances, so it can be compared with line
        // widths directly.
        var ellW = ell.Glyphs.Sum(e => e.Advance);

        var end = line.End;
        // Drops glyphs from the end until the kept glyphs plus the ellipsis fit; it can empty the
        // line entirely.
        while (end > line.Start && p.Glyphs[end - 1].X + p.Glyphs[end - 1].Advance - p.Glyphs[line.Start].X + ellW > maxWidth)
            end--;
        // Also drops spaces left at the new end, so the ellipsis doesn't follow a gap.
        while (end > line.Start && p.ByteAt(end - 1) == ' ')
            end--;

        var width = end > line.Start ? p.Glyphs[end - 1].X + p.Glyphs[end - 1].Advance - p.Glyphs[line.Start].X : 0;
        // Width includes the ellipsis. EndsParagraph is false and Ellipsis is true, so Emit leaves
        // this line ragged.
        return new Line(line.Paragraph, line.Start, end, width + ellW, false, true);
    }

    /// <summary>
    /// Disposes every cached shaper and empties the cache; a later Shape call would create new
    /// ones.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _shapers.Values)
            s.Dispose();
        _shapers.Clear();
    }

    /// <summary>
    /// X is the pen x within the whole paragraph with letter-spacing already applied; ByteOffset is
    /// the paragraph-relative UTF-8 start of the glyph's cluster.
    /// </summary>
    internal readonly record struct Glyph(
        ReportFont Font, ushort Id, float X, float Y, float Advance,
        int ByteOffset);

    /// <summary>One shaped paragraph: its glyph run and the UTF-8 those glyphs index into.</summary>
    internal sealed class Paragraph(byte[] utf8, List<Glyph> glyphs)
    {
        public byte[] Utf8 { get; } = utf8;
        public List<Glyph> Glyphs { get; } = glyphs;
        /// <summary>
        /// Returns only the first byte of the glyph's cluster, which is enough to test for ASCII
        /// space, hyphen and slash.
        /// </summary>
        public byte ByteAt(int glyph) => Utf8[Glyphs[glyph].ByteOffset];
    }

    /// <summary>
    /// End is exclusive and may stop before trailing spaces; Width covers [Start,End) plus the
    /// ellipsis width on ellipsised lines.
    /// </summary>
    internal sealed record Line(
        int Paragraph,
        int Start,   // glyph index in Paragraph.Glyphs
        int End,     // exclusive
        float Width,
        bool EndsParagraph,
        bool Ellipsis);
}

/// <summary>
/// Holds per-glyph arrays for glyph ids, clusters and positions plus a width; code that reads these
/// by one shared glyph index needs the three arrays to be the same length.
/// </summary>
public readonly record struct ShapeResult(
    ushort[] Glyphs, uint[] Clusters, SKPoint[] Positions, float Width);
