/*
 * Holds the outcome of one layout pass: the style used, the paragraphs and wrapped lines, and
 * flags recording whether words were split or lines were cut. Height and Width are recomputed from
 * the stored lines each time they are read.
 */

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A word-wrapped, measured run of text — the unit the document model positions and paints. Created by
/// <see cref="TextLayouter"/>; immutable once built.
/// </summary>
public sealed class TextBlock
{
    internal TextBlock(TextSpec spec, List<TextLayouter.Paragraph> paragraphs, List<TextLayouter.Line> lines,
        float lineHeight, float ascent, bool forcedBreak, bool truncated)
    {
        Spec = spec; Paragraphs = paragraphs; Lines = lines;
        LineHeight = lineHeight; Ascent = ascent; ForcedBreak = forcedBreak; Truncated = truncated;
    }

    public TextSpec Spec { get; }
    internal List<TextLayouter.Paragraph> Paragraphs { get; }
    internal List<TextLayouter.Line> Lines { get; }

    public int LineCount => Lines.Count;
    public float LineHeight { get; }

    /// <summary>The ascent of the first line.</summary>
    public float Ascent { get; }

    /// <summary>
    /// Every line gets the same height, so 3 lines at 13.8 give 41.4, and an empty block gives 0.
    /// </summary>
    public float Height => Lines.Count * LineHeight;
    /// <summary>
    /// The empty check is needed because Max throws on an empty sequence.
    /// </summary>
    public float Width => Lines.Count == 0 ? 0 : Lines.Max(l => l.Width);

    /// <summary>True when a single unbreakable word was wider than the block and had to be split mid-word.</summary>
    public bool ForcedBreak { get; }

    /// <summary>True when the text had to be cut to fit <see cref="TextSpec.MaxLines"/>.</summary>
    public bool Truncated { get; }
}
