/*
 * Draws a laid-out page into a WPF DrawingContext by walking its operations in order. Transforms,
 * clips and opacity layers are pushed onto the context and counted, and Save/Restore markers
 * record that count so a Restore pops back to it. Geometry, brushes, pens and colours are
 * converted from their Skia forms and frozen. Images go through a caller-supplied bitmap cache.
 * Vector pictures are rasterized with Skia first, and glyph runs are drawn with typefaces from
 * WpfGlyphTypefaces. A drawing failure skips only that item.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRen.Windows.Reporting.Core.Layout;
using SkiaSharp;
using Geometry = System.Windows.Media.Geometry;

namespace ZalsaRen.Windows.Reporting.Renderers.Wpf;

/// <summary>
/// Replays a finalised RenderPage into a WPF DrawingContext — the preview's drawing path.
/// Glyph runs are drawn by index through a GlyphTypeface opened over the same font the
/// layout used.
/// </summary>
public static class WpfPagePainter
{
    // The longest edge, in pixels, a rasterized picture may have.
    private const int PictureMaxEdge = 4000;

    public static void Paint(DrawingContext dc, RenderPage page, WpfGlyphTypefaces fonts,
                             Dictionary<SKImage, BitmapSource>? images = null)
    {
        // Without a caller dictionary, converted bitmaps are reused only within this call.
        images ??= new Dictionary<SKImage, BitmapSource>();
        // Number of pushes currently open on dc; every Push below increments it.
        int depth = 0;
        var layers = new Stack<int>(); // depths owned by Save/Restore, for pairing
        try
        {
            foreach (var op in page.Ops)
            {
                switch (op)
                {
                    case SaveOp:
                        layers.Push(depth);
                        break;
                    case RestoreOp:
                        // A Restore without a matching Save or opacity layer is ignored. Example:
                        // Save records 0, then Transform and Clip raise depth to 2, and the
                        // Restore pops twice back to 0.
                        if (layers.Count > 0)
                        {
                            for (int level = layers.Pop(); depth > level; depth--) dc.Pop();
                        }
                        break;
                    case TransformOp tr:
                        dc.PushTransform(new MatrixTransform(ToMatrix(tr.Matrix)));
                        depth++;
                        break;
                    case ClipOp c:
                        dc.PushClip(ToGeometry(c.Path));
                        depth++;
                        break;
                    case OpacityLayerOp l:
                        // The depth is recorded before the opacity push, so the matching Restore
                        // also pops the opacity.
                        layers.Push(depth);
                        dc.PushOpacity(Math.Clamp(l.Opacity, 0f, 1f));
                        depth++;
                        break;
                    case FillOp f:
                        // The brush comes from the paint's kind, not from a colour field.
                        dc.DrawGeometry(ToBrush(f.Paint), null, ToGeometry(f.Path));
                        break;
                    case StrokeOp s:
                        dc.DrawGeometry(null, ToPen(s), ToGeometry(s.Path));
                        break;
                    case ShadowOp sh:
                        DrawShadow(dc, sh);
                        break;
                    case ImageOp s:
                        DrawImage(dc, s, images);
                        break;
                    case PictureOp pc:
                        DrawPicture(dc, pc);
                        break;
                    case GlyphRunOp r:
                        DrawGlyphs(dc, r, fonts);
                        break;
                }
            }
        }
        finally
        {
            // Balance every Push: a throw between the pushes must not leak visual state.
            for (; depth > 0; depth--) dc.Pop();
        }
    }

    private static void DrawGlyphs(DrawingContext dc, GlyphRunOp run, WpfGlyphTypefaces fonts)
    {
        // An empty run, an unopenable face or any out-of-range glyph id cancels the whole run.
        if (run.Glyphs.Length == 0) return;
        var typeface = fonts.For(run.Font);
        if (typeface is null) return; // the face cannot be opened — skip, never fall back
        int n = run.Glyphs.Length;
        var indices = new ushort[n];
        var advances = new double[n];
        var offsets = new Point[n];
        int glyphCount = typeface.GlyphCount;
        for (int i = 0; i < n; i++)
        {
            var g = run.Glyphs[i];
            if (g >= glyphCount) return; // a foreign glyph id: never draw the wrong thing
            indices[i] = g;
            // GlyphRun has one absolute baseline with per-glyph advances; the layout gives
            // per-glyph positions. Each advance is the distance to the next glyph; the last
            // glyph's advance is 0.
            advances[i] = i + 1 < n ? run.Positions[i + 1].X - run.Positions[i].X : 0;
            // BaselineOffsets is the Y OFFSET from the baseline (negative = above) — NOT an
            // absolute Y. Offsetting by the absolute layout Y would shove every glyph of a
            // line with vertical variation away from the baseline they belong on.
            offsets[i] = new Point(0, -(run.Positions[i].Y - run.Positions[0].Y));
        }
        try
        {
            // The run starts at the first glyph's absolute position. The arguments give bidi level
            // 0, horizontal text, em size run.Size and a pixelsPerDip of 1.
            var wpf = new GlyphRun(typeface, 0, false, run.Size, 1,
                indices,
                new Point(run.Origin.X + run.Positions[0].X, run.Origin.Y + run.Positions[0].Y),
                advances, offsets, null, null, null, null, null);
            dc.DrawGlyphRun(new SolidColorBrush(ToColor(run.Color)), wpf);
        }
        catch (Exception) { /* unsupported face/size combination — skip the run */ }
    }

    // --- conversions Skia → WPF ---

    private static Geometry ToGeometry(SKPath p)
    {
        // Fill rule from the path itself.
        var prefix = p.FillType is SKPathFillType.EvenOdd or SKPathFillType.InverseEvenOdd ? "F0 " : "F1 ";
        var g = Geometry.Parse(prefix + p.ToSvgPathData());
        // Frozen so the geometry is immutable and can be shared by the drawing.
        g.Freeze();
        return g;
    }

    private static Brush ToBrush(PaintSpec spec)
    {
        // Absolute mapping places gradient points in the same coordinates as the path. A radial
        // gradient starts at its own centre, and any other paint kind draws transparent.
        Brush b = spec switch
        {
            SolidPaint s => new SolidColorBrush(ToColor(s.Color)),
            LinearGradientPaint lg => new LinearGradientBrush(
                Stops(lg.Colors, lg.Positions), new Point(lg.Start.X, lg.Start.Y),
                new Point(lg.End.X, lg.End.Y))
            {
                MappingMode = BrushMappingMode.Absolute
            },
            RadialGradientPaint rg => new RadialGradientBrush(Stops(rg.Colors, rg.Positions))
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Point(rg.Center.X, rg.Center.Y),
                GradientOrigin = new Point(rg.Center.X, rg.Center.Y),
                RadiusX = rg.Radius,
                RadiusY = rg.Radius
            },
            _ => Brushes.Transparent
        };
        b.Freeze();
        return b;
    }

    private static GradientStopCollection Stops(SKColor[] colors, float[]? positions)
    {
        var stops = new GradientStopCollection(colors.Length);
        for (int i = 0; i < colors.Length; i++)
        {
            // A missing position is spread evenly. Three colours with no positions get 0, 0.5 and
            // 1, and a single colour gets 0. With two positions and three colours, the third
            // colour gets 2/2 = 1.
            double offset = positions is { Length: > 0 } && i < positions.Length
                ? positions[i]
                : (colors.Length == 1 ? 0 : (double)i / (colors.Length - 1));
            stops.Add(new GradientStop(ToColor(colors[i]), offset));
        }
        return stops;
    }

    private static Pen ToPen(StrokeOp s)
    {
        var brush = new SolidColorBrush(ToColor(s.Color));
        brush.Freeze();
        var pen = new Pen(brush, s.Width);
        // A null or one-entry dash array leaves the pen solid.
        if (s.Dash is { Length: >= 2 } d)
        {
            // Skia dash arrays may have odd length (repeated to make it even); WPF wants an
            // even count, in units of the pen width.
            var even = d.Length % 2 == 0 ? d : [.. d, .. d];
            // A non-positive width is treated as 1 so the division stays finite.
            float w = s.Width <= 0 ? 1 : s.Width;
            pen.DashStyle = new DashStyle(even.Select(v => (double)(v / w)), 0);
            pen.DashCap = PenLineCap.Flat;
        }
        pen.Freeze();
        return pen;
    }

    private static void DrawShadow(DrawingContext dc, ShadowOp op)
    {
        // The shadow path filled in the shadow colour, moved by the shadow offset.
        var geom = ToGeometry(op.Path);
        var brush = new SolidColorBrush(ToColor(op.Color));
        brush.Freeze();
        // The push and pop stay inside this method, so they never touch Paint's depth count.
        dc.PushTransform(new TranslateTransform(op.OffsetX, op.OffsetY));
        dc.DrawGeometry(brush, null, geom);
        dc.Pop();
    }

    private static void DrawImage(DrawingContext dc, ImageOp op,
        Dictionary<SKImage, BitmapSource> cache)
    {
        // An empty or inverted destination draws nothing and converts nothing.
        if (op.Destination.Width <= 0 || op.Destination.Height <= 0) return;
        // The cache is keyed by SKImage alone, so only draws of the whole image use it. A failed
        // conversion is not stored and is tried again on the next op.
        bool whole = op.Source.Left == 0 && op.Source.Top == 0
            && op.Source.Right >= op.Image.Width && op.Source.Bottom >= op.Image.Height;
        if (!whole || !cache.TryGetValue(op.Image, out var bmp))
        {
            bmp = ToBitmap(op.Image, op.Source);
            if (bmp is null) return;
            if (whole) cache[op.Image] = bmp;
        }
        dc.DrawImage(bmp, new Rect(op.Destination.Left, op.Destination.Top,
            op.Destination.Width, op.Destination.Height));
    }

    /// <summary>
    /// SKImage → a frozen, WPF-owned tightly packed Pbgra32 bitmap. ReadPixels converts on
    /// the CPU into premultiplied BGRA. The source rectangle is clipped to the image — a
    /// degenerate remainder falls back to the whole bitmap rather than no image.
    /// </summary>
    private static BitmapSource? ToBitmap(SKImage image, SKRect source)
    {
        try
        {
            // Example: source (10.4, 5.2, 20.3 × 8) on a 25 × 12 image gives sx 10, sy 5, w
            // min(15, 21) = 15 and h min(7, 8) = 7.
            int sx = (int)Math.Floor(source.Left), sy = (int)Math.Floor(source.Top);
            int w = Math.Min(image.Width - sx, (int)Math.Ceiling(source.Width));
            int h = Math.Min(image.Height - sy, (int)Math.Ceiling(source.Height));
            if (w <= 0 || h <= 0) { w = image.Width; h = image.Height; sx = 0; sy = 0; }
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            var pixels = new byte[info.BytesSize];
            // The buffer is pinned so ReadPixels can write through a raw pointer, and it is freed
            // whether or not the read succeeds.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels,
                System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                if (!image.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, sx, sy))
                    return null;
            }
            finally { handle.Free(); }
            var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null,
                pixels, info.RowBytes);
            // Frozen so WPF can use the bitmap from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception) { return null; }
    }

    // Pictures are rasterized at this many pixels per unit of their mapped bounds (capped
    // by PictureMaxEdge), then drawn scaled down into those bounds.
    private const double PictureMag = 25.0 / 6.0;

    private static void DrawPicture(DrawingContext dc, PictureOp op)
    {
        // Rasterize the recorded vectors with Skia into a pinned Pbgra32 buffer, then draw
        // the bitmap into the picture's mapped bounds.
        try
        {
            var m = op.Matrix;
            var bounds = m.MapRect(op.Picture.CullRect);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            // Example: bounds 200 × 100 keep mag ≈ 4.17 and give 834 × 417 pixels. Bounds 2000 ×
            // 500 cap mag at 2 and give 4000 × 1000 pixels.
            double mag = Math.Min(PictureMag,
                PictureMaxEdge / Math.Max(bounds.Width, bounds.Height));
            int w = Math.Max(1, (int)Math.Ceiling(bounds.Width * mag));
            int h = Math.Max(1, (int)Math.Ceiling(bounds.Height * mag));
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            var pixels = new byte[info.BytesSize];
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels,
                System.Runtime.InteropServices.GCHandleType.Pinned);
            BitmapSource bitmap;
            try
            {
                // The surface draws straight into the pinned array and is disposed at the end of
                // this block, before the handle is freed.
                using var surface = SKSurface.Create(
                    info, handle.AddrOfPinnedObject(), info.RowBytes);
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.Transparent);
                // Scale followed by Translate maps a device pixel to (point − bounds top-left) ×
                // mag, so the mapped bounds fill the buffer exactly.
                canvas.Scale((float)mag);
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(op.Picture, ref m);
                canvas.Flush();
            }
            finally { handle.Free(); }
            bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null,
                pixels, info.RowBytes);
            bitmap.Freeze();
            // The mapped bounds are the draw rect.
            dc.DrawImage(bitmap, new Rect(
                bounds.Left, bounds.Top, bounds.Width, bounds.Height));
        }
        catch (Exception) { /* a picture that cannot rasterize is skipped */ }
    }

    /// <summary>
    /// Channels are copied one by one, with alpha kept unpremultiplied.
    /// </summary>
    private static Color ToColor(SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);

    /// <summary>
    /// Skia's SkewY and SkewX become WPF's M12 and M21 under WPF's row-vector convention.
    /// Perspective terms are dropped.
    /// </summary>
    private static System.Windows.Media.Matrix ToMatrix(SKMatrix m) =>
        new(m.ScaleX, m.SkewY, m.SkewX, m.ScaleY, m.TransX, m.TransY);
}
