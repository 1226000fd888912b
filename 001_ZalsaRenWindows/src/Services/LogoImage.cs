/*
 * Decodes a logo from a file or from bytes with SkiaSharp, shrinks it until the longer edge is at
 * most 512 pixels, and re-encodes it: as PNG when any pixel is not fully opaque, otherwise as
 * JPEG. If the encoded result is over 2 MiB, it retries at smaller edges, returning null when
 * nothing fits or the input can't be decoded.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Services;

/// <summary>Turns any picture a user drops in into something the schema will accept: a file the PDF engine
/// can decode, clamped in size and weight.</summary>
public static class LogoImage
{
    public const int MaxEdge = 512;
    public const int MaxBytes = 2 * 1024 * 1024;

    public sealed record Normalised(byte[] Bytes, string Extension);

    /// <summary>Decodes and normalises the file at <paramref name="sourcePath"/>; null when it is not a
    /// picture the imaging layer can read.</summary>
    public static Normalised? Normalise(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        using var source = SKBitmap.Decode(sourcePath);
        return source is null ? null : Normalise(source);
    }

    /// <summary>Normalises an image already in memory.</summary>
    public static Normalised? Normalise(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var decoded = SKBitmap.Decode(source);
        return decoded is null ? null : Normalise(decoded);
    }

    private static Normalised? Normalise(SKBitmap decoded)
    {
        var transparent = HasTransparency(decoded);

        // Edges are tried from largest to smallest and the first encoding within MaxBytes wins;
        // for a picture already within an edge, Fit returns null and the original is encoded
        // unchanged.
        foreach (var edge in new[] { MaxEdge, 384, 256, 192 })
        {
            using var resized = Fit(decoded, edge);
            var bytes = Encode(resized ?? decoded, transparent);
            if (bytes.Length <= MaxBytes)
                return new Normalised(bytes, transparent ? ".png" : ".jpg");
        }

        return null;
    }

    private static byte[] Encode(SKBitmap bitmap, bool transparent)
    {
        if (transparent)
        {
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        // A logo with no cut-out is a badge or a photograph: JPEG keeps it small, and the quality steps
        // down only until the picture fits.
        var quality = 92;
        while (true)
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            // Quality runs 92, 84, 76, 68, 60, 52, 44, 36; at 36 the data is returned even if
            // still too large, leaving the caller to try a smaller edge.
            if (data.Size <= MaxBytes || quality <= 40)
                return data.ToArray();

            quality -= 8;
        }
    }

    private static SKBitmap? Fit(SKBitmap source, int edge)
    {
        if (source.Width <= edge && source.Height <= edge)
            return null;

        // The smaller ratio keeps the aspect ratio, e.g. 2000×1000 at edge 512 gives min(0.256,
        // 0.512) = 0.256, so 512×256.
        var ratio = Math.Min(edge / (double)source.Width, edge / (double)source.Height);
        var resized = new SKBitmap(new SKImageInfo(
            Math.Max(1, (int)Math.Round(source.Width * ratio)), Math.Max(1, (int)Math.Round(source.Height * ratio))));
        source.ScalePixels(resized, SKSamplingOptions.Default);
        return resized;
    }

    private static bool HasTransparency(SKBitmap bitmap)
    {
        // An opaque bitmap skips the pixel scan; otherwise every pixel is checked until one with
        // alpha below 255 is found, so an alpha-capable but fully opaque image still becomes JPEG.
        if (bitmap.AlphaType is SKAlphaType.Opaque or SKAlphaType.Unknown)
            return false;

        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).Alpha != 255)
                    return true;

        return false;
    }
}
