/*
 * Turns a scanned signature into a transparent PNG. It decodes the scan, turns light pixels
 * transparent by luma and trims to the visible ink. It then scales the result down to MaxSide and,
 * step by step, under MaxBytes. Clean runs these steps in order; each creates a new bitmap that is
 * disposed when Clean returns. A blank or wholly light image gives an empty result rather than an
 * exception, while undecodable input throws UnreadableImageException.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Assets;

public sealed class SignatureCleanupOptions
{
    // A scanned signature is usually not white enough to drop by luma alone. Everything lighter than
    // this becomes transparent; everything at or below InkPoint keeps its own darkness.
    public int WhitePoint { get; set; } = 235;
    /// <summary>
    /// RemoveBackground clamps InkPoint below WhitePoint.
    /// </summary>
    public int InkPoint { get; set; } = 120;
    public int MaxSide { get; set; } = 1200;
    public int MaxBytes { get; set; } = 524_288;
    public bool RemoveBackground { get; set; } = true;
}

public sealed record SignatureCleanupResult(
    byte[] Png,
    int Width,
    int Height,
    int SourceWidth,
    int SourceHeight,
    bool Trimmed,
    bool Scaled)
{
    /// <summary>
    /// True when background removal left no pixel with alpha 8 or more; Png is then empty.
    /// </summary>
    public bool IsEmpty => Width == 0 || Height == 0;
}

public static class SignatureImageCleaner
{
    public static SignatureCleanupResult Clean(byte[] source, SignatureCleanupOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        options ??= new SignatureCleanupOptions();
        using var decoded = Decode(source);

        // Both branches produce an unpremultiplied RGBA bitmap, so the later steps always work on
        // one pixel format.
        using var cleaned = options.RemoveBackground ? RemoveBackground(decoded, options) : Copy(decoded);
        // Without background removal the whole image counts as ink, so Trimmed stays false.
        var bounds = options.RemoveBackground
            ? OpaqueBounds(cleaned)
            : new SKRectI(0, 0, cleaned.Width, cleaned.Height);

        if (bounds.Width <= 0 || bounds.Height <= 0)
            return new SignatureCleanupResult([], 0, 0, decoded.Width, decoded.Height, false, false);

        var trimmed = bounds.Width != cleaned.Width || bounds.Height != cleaned.Height;
        using var cropped = Crop(cleaned, bounds);

        // A 2400×800 crop with MaxSide 1200 gives 0.5; a crop already within MaxSide keeps 1.
        var scale = Math.Min(
            1.0f,
            options.MaxSide / (float)Math.Max(cropped.Width, cropped.Height));
        var png = Encode(cropped, scale, out var width, out var height);
        // Each pass multiplies the scale by 0.8 and re-encodes from the cropped bitmap. The loop
        // stops once the scale falls to 0.15 or below, even if the PNG is still over MaxBytes.
        // Starting from 1, the lowest scale reached is 0.8 to the ninth, about 0.134.
        while (png.Length > options.MaxBytes && scale > 0.15f)
        {
            scale *= 0.8f;
            png = Encode(cropped, scale, out width, out height);
        }

        return new SignatureCleanupResult(
            png,
            width,
            height,
            decoded.Width,
            decoded.Height,
            trimmed,
            scale < 1.0f);
    }

    private static SKBitmap Decode(byte[] source)
    {
        try
        {
            // A null decode result and any exception from Decode both become
            // UnreadableImageException with the same message. The filter keeps the null case from
            // being caught and thrown a second time.
            return SKBitmap.Decode(source)
                   ?? throw new UnreadableImageException("That file is not an image the app can read.");
        }
        catch (Exception ex) when (ex is not UnreadableImageException)
        {
            throw new UnreadableImageException("That file is not an image the app can read.");
        }
    }

    private static SKBitmap RemoveBackground(SKBitmap source, SignatureCleanupOptions options)
    {
        // The clamps keep range at least 1, so the division below cannot be by zero. For example,
        // InkPoint 240 with WhitePoint 235 becomes 234.
        var white = Math.Clamp(options.WhitePoint, 1, 255);
        var ink = Math.Clamp(options.InkPoint, 0, white - 1);
        var range = white - ink;

        var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                var pixel = source.GetPixel(x, y);
                if (pixel.Alpha == 0)
                {
                    result.SetPixel(x, y, SKColors.Transparent);
                    continue;
                }

                // Uses the Rec. 601 luma weights. With the defaults 235 and 120, range is 115.
                // Luma 180 gives round(55 × 255 / 115) = 122; luma 235 or lighter gives 0, and 120
                // or darker gives 255.
                var luma = (int)Math.Round(
                    0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue);
                var strokeAlpha = luma >= white
                    ? (byte)0
                    : (luma <= ink ? (byte)255 : (byte)Math.Round((white - luma) * 255.0 / range));
                // Multiplying by the source alpha keeps partly transparent input at least as
                // transparent. RGB is stored unchanged, which the unpremultiplied bitmap allows.
                strokeAlpha = (byte)(strokeAlpha * pixel.Alpha / 255);
                result.SetPixel(x, y, new SKColor(pixel.Red, pixel.Green, pixel.Blue, strokeAlpha));
            }
        }

        return result;
    }

    private static SKBitmap Copy(SKBitmap source)
    {
        var result = new SKBitmap(new SKImageInfo(
            source.Width,
            source.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul));

        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(source, 0, 0);
        return result;
    }

    private static SKRectI OpaqueBounds(SKBitmap bitmap)
    {
        var left = bitmap.Width;
        var top = bitmap.Height;
        var right = -1;
        var bottom = -1;

        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // Alpha below 8 counts as background, so faint remains from the luma ramp do not
                // widen the crop.
                if (bitmap.GetPixel(x, y).Alpha < 8) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        // right stays -1 only when no pixel counted. One is added to right and bottom because
        // SKRectI treats them as exclusive.
        return right < 0
            ? SKRectI.Empty
            : new SKRectI(left, top, right + 1, bottom + 1);
    }

    private static SKBitmap Crop(SKBitmap source, SKRectI box)
    {
        var cropped = new SKBitmap(new SKImageInfo(
            box.Width,
            box.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul));
        // ExtractSubset makes cropped share the source's pixel memory. Copy gives it pixels of its
        // own, so it outlives cleaned, which Clean disposes.
        source.ExtractSubset(cropped, box);
        return cropped.Copy() ?? cropped;
    }

    private static byte[] Encode(SKBitmap bitmap, float scale, out int width, out int height)
    {
        // Width and height are reported even when no resize happens.
        width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
        height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
        // A scale within 0.001 of 1 encodes the bitmap unchanged.
        using var toEncode = scale < 0.999f
            ? bitmap.Resize(
                new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul),
                new SKSamplingOptions(SKCubicResampler.Mitchell))
            : null;
        using var image = SKImage.FromBitmap(toEncode ?? bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        using var memory = new MemoryStream();
        encoded.SaveTo(memory);
        return memory.ToArray();
    }

    public sealed class UnreadableImageException(string message) : Exception(message);
}
