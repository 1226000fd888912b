/*
 * Provides WPF GlyphTypefaces for report fonts. For caches one result per font id, including
 * failures. Build picks the font's own file when it exists, or else WriteCopy's temp copy. The
 * copies are serialised by a lock and recorded, so Dispose deletes only files this instance wrote.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using ZalsaRen.Windows.Reporting.Core.Assets;

namespace ZalsaRen.Windows.Reporting.Renderers.Wpf;

/// <summary>
/// Face name → GlyphTypeface for the WPF preview. Built lazily, cached for the instance's
/// lifetime. A face sitting in a real file is addressed by that file's URI — WPF reads it
/// directly, no disk copy; any other face is addressed by a copy of its bytes written to a
/// per-process directory under the temp root, deleted at Dispose.
/// </summary>
public sealed class WpfGlyphTypefaces : IDisposable
{
    /// <summary>
    /// Keyed ordinally by font id. A null entry is cached too, so a face that failed to open is not
    /// retried.
    /// </summary>
    private readonly ConcurrentDictionary<string, GlyphTypeface?> _byFont =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Paths of copies written by this instance, guarded by _gate together with _directory.
    /// </summary>
    private readonly List<string> _temporary = [];
    private readonly Lock _gate = new();
    private string? _directory;

    /// <summary>The GlyphTypeface for <paramref name="font"/>; null if the face cannot be
    /// opened or is not WPF-addressable (a non-zero collection member).</summary>
    public GlyphTypeface? For(ReportFont font) => _byFont.GetOrAdd(font.Id, _ => Build(font));

    private GlyphTypeface? Build(ReportFont font)
    {
        try
        {
            // SourcePath is used only if it is non-empty and the file still exists.
            var path = font.SourcePath is { Length: > 0 } p && File.Exists(p)
                ? p
                : WriteCopy(font);
            // Only a collection's member 0 is addressable by URI; another index is skipped.
            if (font.FaceIndex != 0) return null;
            return new GlyphTypeface(new Uri(path));
        }
        catch (Exception) { return null; }
    }

    private string WriteCopy(ReportFont font)
    {
        lock (_gate)
        {
            _directory ??= Directory.CreateDirectory(Path.Combine(
                Path.GetTempPath(), "ZalsaRen", "print-fonts",
                Environment.ProcessId.ToString())).FullName;
            // Characters that are invalid in file names become '_', so an id such as "a/b" is
            // written as "a_b.ttf".
            var safe = new string(font.Id
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var path = Path.Combine(_directory, safe + ".ttf");
            // A copy already on disk is reused and not recorded, so Dispose leaves it in place.
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, font.Data);
                _temporary.Add(path);
            }
            return path;
        }
    }

    /// <summary>Deletes the font copies written by this instance.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var path in _temporary)
                try { File.Delete(path); } catch (Exception) { }
            _temporary.Clear();
        }
    }
}
