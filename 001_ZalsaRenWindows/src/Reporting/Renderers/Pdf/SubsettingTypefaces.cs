/*
 * Stands in for the normal typeface provider while a document renders: for each font it returns a
 * typeface cut down to the glyphs and codepoints drawn so far. State is kept per font id and
 * created on first use, starting with every Latin character the face supports. When a run brings
 * new glyphs or codepoints, the subset is rebuilt. Otherwise the last one is reused. Every subset
 * stays alive until Dispose, because earlier runs may still refer to it.
 */
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Renderers.Skia;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>
/// Replaces each face with the smallest program containing the glyphs and codepoints used so far.
/// </summary>
/// <remarks>
/// The set only grows across a document, so a subset built for a later run still
/// contains every glyph an earlier run drew.
/// </remarks>
public sealed class SubsettingTypefaces : ITypefaceProvider, IDisposable
{
    /// <summary>How many subset faces were built.</summary>
    public int SubsetsCreated { get; private set; }

    /// <summary>
    /// Keyed by font id and compared ordinally.
    /// </summary>
    private readonly Dictionary<string, State> _states = new(StringComparer.Ordinal);
    private readonly List<SKTypeface> _created = new();

    public SKTypeface GetTypeface(GlyphRunOp run)
    {
        if (!_states.TryGetValue(run.Font.Id, out var state))
        {
            state = new State();
            Seed(run.Font, state);
            _states[run.Font.Id] = state;
        }

        if (state.SubsettingUnavailable)
        {
            return run.Font.Typeface;
        }

        // Starting as true when no subset exists yet makes the first request for each font always
        // build one.
        var changed = state.Current is null;
        foreach (var glyph in run.Glyphs)
        {
            // HashSet.Add returns true only for a value not already present, so changed is set
            // only by new glyphs.
            changed |= state.Glyphs.Add(glyph);
        }

        foreach (var codepoint in Codepoints(run.Utf8))
        {
            changed |= state.Codepoints.Add(codepoint);
        }

        // Nothing new was added, so the subset from an earlier call already covers this run.
        if (!changed)
        {
            return state.Current!;
        }

        var data = FontSubsetter.Subset(run.Font.Data, run.Font.FaceIndex, state.Glyphs, state.Codepoints);
        var subset = data is null ? null : SKTypeface.FromData(SKData.CreateCopy(data), 0);
        // A null result from the subsetter or from SKTypeface.FromData counts as failure.
        if (subset is null)
        {
            // Subsetting failed; use the full face for this font from now on.
            state.SubsettingUnavailable = true;
            return run.Font.Typeface;
        }

        // The previous subset is not disposed, because runs already drawn with it may still hold
        // it.
        _created.Add(subset);
        SubsetsCreated++;
        state.Current = subset;
        return subset;
    }

    private static void Seed(ReportFont font, State state)
    {
        // Every Latin character the face supports is kept from the start.
        var text = new System.Text.StringBuilder();
        foreach (var (start, end) in FontSubsetter.LatinRanges)
        {
            for (var i = start; i <= end; i++)
            {
                // Lone surrogate code points are skipped because char.ConvertFromUtf32 throws for
                // them.
                if (i is >= 0xD800 and <= 0xDFFF)
                {
                    continue;
                }

                if (!font.HasGlyph(i))
                {
                    continue;
                }

                state.Codepoints.Add(i);
                text.Append(char.ConvertFromUtf32(i));
            }
        }

        using var sized = new SKFont(font.Typeface, 12f, 1f, 0f);
        var probe = text.ToString();
        var glyphs = new ushort[probe.Length];
        // Maps the probe text to this face's glyph ids, so the seeded glyphs match the seeded
        // codepoints.
        sized.GetGlyphs(probe, glyphs);
        foreach (var glyph in glyphs)
        {
            state.Glyphs.Add(glyph);
        }
    }

    /// <summary>
    /// Decodes the run's UTF-8 and yields one value per code point. Example: "é😀" yields 0xE9 and
    /// then 0x1F600, because the surrogate pair is combined and its second half is skipped.
    /// Unpaired surrogates are yielded as they are.
    /// </summary>
    private static IEnumerable<int> Codepoints(byte[] utf8)
    {
        var text = System.Text.Encoding.UTF8.GetString(utf8);
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsSurrogatePair(text, i))
            {
                yield return char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            else
            {
                yield return text[i];
            }
        }
    }

    /// <summary>
    /// Clears all state. A later call to GetTypeface would seed each font again, and SubsetsCreated
    /// keeps its count.
    /// </summary>
    public void Dispose()
    {
        foreach (var typeface in _created)
        {
            typeface.Dispose();
        }

        _created.Clear();
        _states.Clear();
    }

    /// <summary>
    /// Per-font record: the latest subset, a flag set for good after the first failure, and the
    /// glyph and codepoint sets, which only grow.
    /// </summary>
    private sealed class State
    {
        public SKTypeface? Current;
        public bool SubsettingUnavailable;
        public readonly HashSet<ushort> Glyphs = new();
        public readonly HashSet<int> Codepoints = new();
    }
}
