/*
 * Test support: a PNG image of one colour, for the logos, photos and signatures the jobs take in.
 */
using SkiaSharp;

namespace ZalsaRen.Tests.Support;

public static class Images
{
    public static byte[] Png(int width, int height, SKColor colour)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
