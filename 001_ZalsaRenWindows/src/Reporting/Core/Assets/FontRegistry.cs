/*
 * Keeps the set of report typefaces and answers two lookups. Fonts enter through FromDirectory,
 * RegisterFile or RegisterData, all of which go through Add. Add replaces any font with the same
 * family/weight/slant id and clears the resolution cache. Resolve narrows the list to the
 * requested family, else the default family, else everything, then picks by slant and weight
 * distance and caches the answer per request. FallbackFor searches registered fonts for a missing
 * glyph, then asks the platform font manager. _gate guards the lists, while both caches are
 * concurrent dictionaries read without it.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Assets;

/// <summary>
/// Owns report font files, and answers "which face does this template mean?" and "which face
/// has the glyph?".
/// </summary>
/// <remarks>
/// <para>
/// <b>Resolution is two questions, and keeping them apart is the point.</b> Which family *and
/// weight* a run wants is decided once, up front, against registered files. Once a face is
/// chosen, *glyph coverage* is a separate, later question about which codepoints that face lacks.
/// </para>
/// <para>
/// <b>Nothing here assumes which families exist.</b> <see cref="DefaultFamily"/> is only
/// consulted when a template names a family that is not registered, so the registry is usable
/// with an arbitrary set of fonts.
/// </para>
/// </remarks>
public sealed class FontRegistry : IDisposable
{
    /// <param name="defaultFamily">The family used when a template asks for one that is not registered.</param>
    public FontRegistry(string defaultFamily = "Lato")
    {
        // The default is stored only. Nothing checks that such a family is registered, and Resolve
        // skips past it when it is absent.
        DefaultFamily = defaultFamily;
    }

    /// <summary>The family used when a resolution request names one that is not registered.</summary>
    public string DefaultFamily { get; }

    /// <summary>
    /// LINQ's OrderBy is stable, so when two faces match a request equally well in Resolve, the one
    /// registered earlier wins.
    /// </summary>
    private readonly List<ReportFont> _fonts = new();
    /// <summary>
    /// Resolve stores results here under "family/weight/italic" keys, compared ignoring case.
    /// FallbackFor also stores wrapped system faces here under "system:" ids.
    /// </summary>
    private readonly ConcurrentDictionary<string, ReportFont> _resolved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null results are cached too, so a codepoint that nothing can draw is not searched again for
    /// the same primary face.
    /// </summary>
    private readonly ConcurrentDictionary<(string face, int codepoint), ReportFont?> _fallbacks = new();
    /// <summary>
    /// Guards _fonts and _skipped, and is held while Resolve and FallbackFor scan the list, so a
    /// concurrent registration cannot change it mid-scan.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The families actually registered, sorted — what a template picker lists and what
    /// resolution can return. Asking for any other family is a miss and falls back to
    /// <see cref="DefaultFamily"/>.
    /// </summary>
    public IReadOnlyList<string> Families
    {
        // Distinct ignores case, so two files that differ only in the capitalisation of the family
        // list it once. The result is a fresh list taken under the lock.
        get { lock (_gate) { return _fonts.Select(f => f.Family).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f).ToList(); } }
    }

    /// <summary>
    /// Font files that were found while scanning but could not be registered, with the reason.
    /// </summary>
    private readonly List<string> _skipped = new();

    /// <summary>
    /// Returns a copy, so callers can enumerate it while registration continues.
    /// </summary>
    public IReadOnlyList<string> Skipped { get { lock (_gate) { return _skipped.ToList(); } } }

    /// <summary>
    /// Registers every .ttf and .otf file under a folder, recursively. <paramref name="directory"/>
    /// may be a folder that does not exist yet, in which case this registers nothing —
    /// <see cref="Bundled"/> relies on that.
    /// </summary>
    /// <remarks>
    /// Unreadable files are skipped rather than fatal: one bad file must not stop a document
    /// from rendering in every *other* face it uses, and the skip is reported through
    /// <see cref="Skipped"/>.
    /// </remarks>
    public static FontRegistry FromDirectory(string directory, string defaultFamily = "Lato")
    {
        var registry = new FontRegistry(defaultFamily);
        // A missing folder gives an empty registry, on which Resolve throws until something is
        // registered.
        if (!Directory.Exists(directory))
        {
            return registry;
        }
        // Sorted, so "last registered wins" for two files carrying the same face resolves the
        // same way on every machine — directory order is not deterministic.
        foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                                      .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // RegisterFile throws InvalidDataException for a file Skia cannot read, and any other
            // exception is recorded the same way.
            try
            {
                registry.RegisterFile(file);
            }
            catch (Exception ex)
            {
                // The registry has not been handed to anyone yet, so writing _skipped without the
                // lock cannot race. An entry reads as the file name, a colon, and the exception
                // message.
                registry._skipped.Add(Path.GetFileName(file) + ": " + ex.Message);
            }
        }
        return registry;
    }

    /// <summary>
    /// The fonts shipped in the application's Reporting/Fonts folder, with Lato as the default family.
    /// </summary>
    public static FontRegistry Bundled() =>
        FromDirectory(Path.Combine(AppContext.BaseDirectory, "Reporting", "Fonts"));

    /// <summary>
    /// Only face 0 of the file is used. The bytes are read from the path only when Data is first
    /// needed, so the file must still exist at embed time.
    /// </summary>
    public ReportFont RegisterFile(string path)
    {
        var typeface = SKTypeface.FromFile(path) ?? throw new InvalidDataException($"'{path}' is not a font file.");
        // The lambda reads the whole file again at embed time.
        return Add(typeface, () => File.ReadAllBytes(path), faceIndex: 0, sourcePath: path);
    }

    /// <summary>For tests and for fonts that ship as embedded resources rather than files.</summary>
    public ReportFont RegisterData(byte[] data)
    {
        // Copying means later changes to the caller's array cannot alter what gets embedded, and
        // this same copy is what Data returns.
        var copy = data.ToArray();
        using var skData = SKData.CreateCopy(copy);
        var typeface = SKTypeface.FromData(skData) ?? throw new InvalidDataException("The data is not a font.");
        return Add(typeface, () => copy, faceIndex: 0);
    }

    private ReportFont Add(SKTypeface typeface, Func<byte[]> data, int faceIndex, string? sourcePath = null)
    {
        // Example: a bold oblique face gets the id "Family/700/italic", because any non-upright
        // slant counts as italic. Two files with the same family, weight and slant therefore share
        // an id.
        var font = new ReportFont(MakeId(typeface), typeface, data, faceIndex, sourcePath);
        lock (_gate)
        {
            // Re-registering an id replaces it: re-importing a fixed font file must not leave
            // the broken one resolvable.
            _fonts.RemoveAll(f => f.Id == font.Id);
            _fonts.Add(font);
            // A newly added face may be a better match for a request that was already answered, so
            // every cached resolution is dropped. This also drops the system fallbacks stored
            // there.
            _resolved.Clear();
            _fallbacks.Clear();
        }
        return font;
    }

    /// <summary>
    /// The weight comes straight from the typeface, so ids use numbers such as 400 or 700.
    /// </summary>
    private static string MakeId(SKTypeface t) =>
        $"{t.FamilyName}/{t.FontStyle.Weight}/{(t.FontStyle.Slant == SKFontStyleSlant.Upright ? "normal" : "italic")}";

    /// <summary>
    /// Resolve a requested face to an embedded one. Always succeeds once any font is registered:
    /// a miss falls back to <see cref="DefaultFamily"/>, and then to any registered family,
    /// preferring the matching slant and the nearest weight. Cached, so shaping does not redo
    /// the scan per run.
    /// </summary>
    /// <remarks>
    /// Throws only when no font is registered at all.
    /// </remarks>
    public ReportFont Resolve(string family, int weight = 400, bool italic = false)
    {
        // Case-insensitive on purpose — templates and file names disagree on capitalisation.
        var key = $"{family}/{weight}/{italic}";
        // Example: Resolve("Serif", 700, true) uses the key "Serif/700/True", and "serif/700/true"
        // shares that entry because the dictionary ignores case. Under contention GetOrAdd may run
        // the factory twice, but only one result is kept.
        return _resolved.GetOrAdd(key, _ =>
        {
            lock (_gate)
            {
                // GetOrAdd stores nothing when the factory throws, so a call made after a font is
                // registered tries again.
                if (_fonts.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No report fonts are registered. Check that Reporting/Fonts was copied to the output folder.");
                }

                // Exact family first. When the requested family is not registered, fall back to
                // DefaultFamily, and only when that too is absent to "anything" — so a template
                // that names an unavailable family renders in the default rather than throwing.
                var pool = _fonts.Where(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase)).ToList();
                if (pool.Count == 0)
                {
                    pool = _fonts.Where(f => string.Equals(f.Family, DefaultFamily, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (pool.Count == 0)
                {
                    // This is the list itself, not a copy, which is why the ordering below runs
                    // while the lock is still held.
                    pool = _fonts;
                }

                // Example: a request for weight 600, upright, with faces at 400 upright, 700
                // upright and 600 italic. The italic face sorts last despite its exact weight. The
                // 400 face scores 200*2+1=401 and the 700 face scores 100*2=200, so the 700 face
                // is chosen.
                return pool.OrderBy(f => f.Italic == italic ? 0 : 1)
                           .ThenBy(f => WeightDistance(f.Weight, weight))
                           .First();
            }
        });
    }

    /// <summary>
    /// Numeric weight distance. On a tie, requests of 500 and up prefer the heavier face and
    /// lighter requests prefer the lighter one, as CSS font matching does.
    /// </summary>
    private static int WeightDistance(int actual, int requested)
    {
        // Example: a request for 400 with faces at 300 and 500, each 100 away. Below 500 the
        // heavier face is on the wrong side, so 500 scores 201 and 300 scores 200. A request for
        // 500 with faces at 400 and 600 prefers 600.
        var distance = Math.Abs(actual - requested);
        var wrongSide = requested >= 500 ? actual < requested : actual > requested;
        // Doubling the distance keeps the tie-break bit from ever outweighing a real difference of
        // one or more.
        return distance * 2 + (wrongSide ? 1 : 0);
    }

    /// <summary>
    /// Pick a font that *has* a codepoint the primary face lacks. A registered font first,
    /// then the platform font manager, asked for the character in the primary face's style.
    /// Returns <c>null</c> when nothing has the glyph, so the caller can fail naming the
    /// character.
    /// </summary>
    public ReportFont? FallbackFor(ReportFont primary, int codepoint) =>
        _fallbacks.GetOrAdd((primary.Id, codepoint), _ =>
        {
            // Every registered family is searched, not just the primary's, preferring the same
            // slant and then the nearest weight, as Resolve does.
            lock (_gate)
            {
                var registered = _fonts
                    .Where(f => f.HasGlyph(codepoint))
                    .OrderBy(f => f.Italic == primary.Italic ? 0 : 1)
                    .ThenBy(f => WeightDistance(f.Weight, primary.Weight))
                    .FirstOrDefault();
                if (registered is not null)
                {
                    return registered;
                }
            }

            // No family name is passed, so the font manager searches all its families for the
            // character rather than starting from the primary's family.
            var system = SKFontManager.Default.MatchCharacter(
                null, primary.Typeface.FontStyle,
                null, codepoint);
            // Null means the platform has no face with the glyph, and that null is cached in
            // _fallbacks.
            if (system is null)
            {
                return null;
            }

            // Cached by id like everything else, wrapped so HasGlyph works on it.
            var id = "system:" + MakeId(system);
            // Storing the wrapper in _resolved lets different primaries and codepoints that fall
            // back to the same system face share one ReportFont. Its bytes come from ReadTypeface
            // on the first read of Data.
            return _resolved.GetOrAdd(id, _ => new ReportFont(id, system, () => ReadTypeface(system), 0));
        });

    /// <summary>
    /// Reads a system typeface back from Skia for embedding. An empty array is returned when no
    /// stream is available, and FontSubsetter.Subset returns null for empty data.
    /// </summary>
    private static byte[] ReadTypeface(SKTypeface typeface)
    {
        // The out value is the face index within a collection, which is discarded here.
        using var stream = typeface.OpenStream(out _);
        if (stream is null)
        {
            return Array.Empty<byte>();
        }
        // The buffer is sized from the stream's reported length.
        var bytes = new byte[stream.Length];
        stream.Read(bytes, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Disposes the typefaces of the registered fonts and empties the list and the resolution
    /// cache. Resolve then throws, just as it does on an empty registry.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var font in _fonts)
            {
                font.Typeface.Dispose();
            }
            _fonts.Clear();
            _resolved.Clear();
        }
    }
}
