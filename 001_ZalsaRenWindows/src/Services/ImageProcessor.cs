/*
 * Turns a student photo file into a JPEG that stays within maxBytes where possible. The image is
 * decoded, shrunk to fit within 800 pixels on each side, and then encoded at falling quality until
 * it is small enough. It throws when the paths are blank or the source cannot be decoded, and
 * creates the destination folder when needed.
 */
using SkiaSharp;
using System;
using System.IO;

namespace ZalsaRen.Windows.Services
{
    public sealed class ImageProcessor : IImageProcessor
    {
        private const int MaxDimension = 800;

        public void ProcessPhoto(string sourcePath, string destPath, int maxBytes = 2 * 1024 * 1024)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(destPath);

            using var original = SKBitmap.Decode(sourcePath)
                ?? throw new InvalidOperationException($"Cannot decode image: {sourcePath}");

            var resized = Resize(original);
            try
            {
                // Tries qualities 85, 80 and so on down to 40, at most ten encodes. At 40 the
                // result is written even if it is still over maxBytes, so a file is always
                // produced once decoding succeeds.
                for (var quality = 85; quality >= 40; quality -= 5)
                {
                    using var data = resized.Encode(SKEncodedImageFormat.Jpeg, quality);
                    if (data.Size <= maxBytes || quality == 40)
                    {
                        var dir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        using var fs = File.Create(destPath);
                        data.SaveTo(fs);
                        return;
                    }
                }
            }
            finally
            {
                // Resize returns the original bitmap unchanged when no scaling was needed, and
                // that one is disposed by its own using, so only a newly made bitmap is disposed
                // here.
                if (!ReferenceEquals(resized, original)) resized.Dispose();
            }
        }

        private static SKBitmap Resize(SKBitmap src)
        {
            var w = src.Width;
            var h = src.Height;
            if (w <= MaxDimension && h <= MaxDimension) return src;

            // The smaller ratio keeps the aspect ratio: 1600×1200 gives min(0.5, 0.667) = 0.5 and
            // so 800×600. The int casts truncate any fraction.
            var scale = Math.Min(MaxDimension / (double)w, MaxDimension / (double)h);
            var newW = (int)(w * scale);
            var newH = (int)(h * scale);
            var dest = new SKBitmap(new SKImageInfo(newW, newH));
            src.ScalePixels(dest, SKSamplingOptions.Default);
            return dest;
        }
    }
}
