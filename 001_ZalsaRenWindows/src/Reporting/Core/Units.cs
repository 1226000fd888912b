namespace ZalsaRen.Windows.Reporting.Core;

/// <summary>Conversions between layout units.</summary>
public static class Units
{
    /// <summary>PDF points in a millimetre.</summary>
    public const float PointsPerMm = 72f / 25.4f;

    /// <summary>Millimetres to points.</summary>
    public static float MmToPt(float mm) => mm * PointsPerMm;

    /// <summary>Points to millimetres.</summary>
    public static float PtToMm(float pt) => pt / PointsPerMm;

    /// <summary>Points to raster pixels at the given resolution.</summary>
    public static int PtToPixels(float pt, float dpi) => (int)MathF.Ceiling(pt / 72f * dpi);
}
