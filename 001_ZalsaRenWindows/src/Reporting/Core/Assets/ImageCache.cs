/*
 * Decodes report images from bytes or a file path, shrinks them to the pixel size a printed box
 * needs at TargetDpi, re-encodes them once and keeps them in a least-recently-used cache bounded
 * by bytes. Get works out the needed pixel size and looks it up under the lock. On a miss it
 * decodes outside the lock through Prepare, then inserts the result at the front of the recency
 * list and evicts from the back. _map and _lru always hold the same entries, _bytes is the sum of
 * their sizes, and all three change only under _gate.
 */
using ZalsaRen.Windows.Reporting.Core.Binding;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Assets;

/// <summary>
/// Stores every template image once per render, at the size an Image at 300 dpi actually needs.
/// </summary>
public sealed class ImageCache : IDisposable
{
    /// <summary>
    /// Maps each key to its node in _lru so a hit can be moved to the front without searching the
    /// list.
    /// </summary>
    private readonly Dictionary<Key, LinkedListNode<(Key Key, SKImage Image, long Bytes)>> _map = new();
    private readonly LinkedList<(Key Key, SKImage Image, long Bytes)> _lru = new();
    private readonly object _gate = new();
    /// <summary>
    /// Sum of the encoded sizes of the cached entries, not of their decoded pixel memory.
    /// </summary>
    private long _bytes;

    public ImageCache(long maxBytes = 96L * 1024 * 1024) => MaxBytes = maxBytes;

    /// <summary>Target raster density. Should match what the document rasterises at.</summary>
    public float TargetDpi { get; init; } = 300;

    public long MaxBytes { get; }
    public int JpegQuality { get; init; } = 88;

    /// <summary>The image at the resolution a box of that size needs, or null when unreadable.</summary>
    public SKImage? Get(ReportImage source, float boxWidthPt, float boxHeightPt,
        ImageFitHint fit = ImageFitHint.Cover)
    {
        // Pixel sizes are part of the key, so the same image placed in two box sizes is cached
        // twice. The minimum of 1 keeps a zero-size box from producing a zero divisor in Prepare.
        var neededW = Math.Max(1, Units.PtToPixels(boxWidthPt, TargetDpi));
        var neededH = Math.Max(1, Units.PtToPixels(boxHeightPt, TargetDpi));

        lock (_gate)
        {
            if (_map.TryGetValue(new Key(source.CacheKey, neededW, neededH), out var hit))
            {
                // Moving a hit to the front makes it the last candidate for eviction.
                _lru.Remove(hit);
                _lru.AddFirst(hit);
                return hit.Value.Image;
            }
        }

        // Decoding outside the lock keeps one slow image from blocking every other lookup, at the
        // cost of the race handled below.
        var decoded = Prepare(source, neededW, neededH, fit);
        if (decoded is null) return null;

        lock (_gate)
        {
            // Another thread may have decoded in the meantime; then there is nothing to keep.
            var key = new Key(source.CacheKey, neededW, neededH);
            if (_map.TryGetValue(key, out var raced))
            {
                decoded.Value.Image.Dispose();
                return raced.Value.Image;
            }

            var node = _lru.AddFirst((key, decoded.Value.Image, decoded.Value.Bytes));
            _map[key] = node;
            _bytes += decoded.Value.Bytes;

            // The Count > 1 guard always keeps the entry just inserted, so one image larger than
            // MaxBytes stays cached and the total can exceed the limit until the next insert.
            while (_bytes > MaxBytes && _lru.Count > 1)
            {
                var oldest = _lru.Last!;
                _lru.RemoveLast();
                _map.Remove(oldest.Value.Key);
                _bytes -= oldest.Value.Bytes;
            }
            return decoded.Value.Image;
        }
    }

    private (SKImage Image, long Bytes)? Prepare(ReportImage source, int needW, int needH, ImageFitHint fit)
    {
        SKBitmap? decoded = null;
        try
        {
            var bytes = source.Bytes;
            decoded = bytes is not null
                ? SKBitmap.Decode(bytes)
                : source.Path is { } p && File.Exists(p) ? SKBitmap.Decode(p) : null;
            if (decoded is null) return null;

            // A logo placed at the top right of a page does not need more pixels than the box.
            // Never upscale; a small image stays small.
            var scale = fit == ImageFitHint.Contain
                ? Math.Min((float)needW / decoded.Width, (float)needH / decoded.Height)
                : Math.Max((float)needW / decoded.Width, (float)needH / decoded.Height);
            // Contain fits the whole image inside the box and Cover fills it. A 2000×1000 image in
            // a 600×600 box scales by 0.3 to 600×300 for Contain, and by 0.6 to 1200×600 for
            // Cover.
            scale = Math.Min(1f, scale);

            var width = Math.Max(1, (int)MathF.Round(decoded.Width * scale));
            var height = Math.Max(1, (int)MathF.Round(decoded.Height * scale));

            var working = decoded;
            // The image is resized only when it shrinks. If Resize returns null, the full-size
            // decoded bitmap is encoded instead.
            if (width < decoded.Width || height < decoded.Height)
                working = decoded.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul),
                              new SKSamplingOptions(SKCubicResampler.Mitchell))
                          ?? decoded;

            // Re-encode once: an opaque image as JPEG, anything with transparency as PNG.
            var opaque = IsOpaque(working);
            using var image = SKImage.FromBitmap(working);
            using var encoded = opaque
                ? image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality)
                : image.Encode(SKEncodedImageFormat.Png, 100);

            // working is a separate bitmap only after a resize; decoded itself is released in the
            // finally block.
            if (!ReferenceEquals(working, decoded)) working.Dispose();

            var result = SKImage.FromEncodedData(encoded);
            // The encoded length is what counts toward MaxBytes.
            return result is null ? null : (result, encoded.Size);
        }
        catch
        {
            // An unreadable image draws as nothing rather than failing the whole document.
            return null;
        }
        finally
        {
            decoded?.Dispose();
        }
    }

    private static bool IsOpaque(SKBitmap bitmap)
    {
        // A bitmap marked opaque skips the scan. Otherwise every pixel is read, and a single alpha
        // below 255 selects PNG.
        if (bitmap.AlphaType == SKAlphaType.Opaque) return true;
        foreach (var pixel in bitmap.Pixels)
            if (pixel.Alpha != 255) return false;
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Every image still in the cache is disposed, so images returned by Get must not be
            // used after Dispose.
            foreach (var (_, image, _) in _lru) image.Dispose();
            _lru.Clear();
            _map.Clear();
            _bytes = 0;
        }
    }

    private readonly record struct Key(string CacheKey, int Width, int Height);
}
