/*
 * Defines immutable records that describe a report page's drawing commands, each holding the
 * SkiaSharp values it needs. A consumer applies them in list order. SaveOp and OpacityLayerOp push
 * canvas state that a later RestoreOp pops, so any transform or clip recorded between them affects
 * only the ops inside that span.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A recorded render operation.
/// </summary>
public abstract record RenderOp;

/// <summary>Push canvas state. Pairs with <see cref="RestoreOp"/>.</summary>
public sealed record SaveOp() : RenderOp {
    /// <summary>
    /// SaveOp has no fields, so all instances are equal under record value equality, and this
    /// single shared instance can be recorded for every push without allocating.
    /// </summary>
    public static readonly SaveOp Instance = new();
}

/// <summary>Pop canvas state.</summary>
public sealed record RestoreOp() : RenderOp {
    /// <summary>
    /// Reused the same way as SaveOp.Instance, since a field-less RestoreOp carries no per-use
    /// data.
    /// </summary>
    public static readonly RestoreOp Instance = new();
}

/// <summary>Apply an affine transform to all subsequent ops.</summary>
public sealed record TransformOp(SKMatrix Matrix) : RenderOp;

/// <summary>Clip subsequent ops to an arbitrary path.</summary>
public sealed record ClipOp(SKPath Path) : RenderOp;

/// <summary>Open an offscreen compositing group whose alpha is multiplied by Opacity on restore.</summary>
public sealed record OpacityLayerOp(float Opacity) : RenderOp;

/// <summary>Fill a path with a paint spec.</summary>
public sealed record FillOp(SKPath Path, PaintSpec Paint) : RenderOp;

/// <summary>Stroke an outline along a path with an optional dash pattern.</summary>
public sealed record StrokeOp(SKPath Path, SKColor Color, float Width, float[]? Dash) : RenderOp;

/// <summary>Draw a soft shadow of the path.</summary>
public sealed record ShadowOp(SKPath Path, SKColor Color, float OffsetX, float OffsetY, float Blur) : RenderOp;

/// <summary>Draw a raster SKImage stretched from the Source to the Destination rectangle.</summary>
public sealed record ImageOp(SKImage Image, SKRect Source, SKRect Destination) : RenderOp;

/// <summary>Draw a pre-rendered SKPicture under a transform.</summary>
public sealed record PictureOp(SKPicture Picture, SKMatrix Matrix) : RenderOp;
