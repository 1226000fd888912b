/*
 * Fixes the footer branding text and its spacing in millimetres.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

public static class ReportBranding
{
    public const string FooterText = "Powered by: ZalsaRen Pro  |  For Cameroon schools  |  Tel: +237 600000000";
    public const float LineHeightMm = 4.0f;
    public const float RuleGapMm = 1.6f;
    public const float RuleWidth = 1.0f;
    public const float FooterHeightMm = 5.6f;

    /// <summary>
    /// Widths of 190 mm or more (A4 portrait and either landscape) get 6.4. Narrower ones, such as
    /// A5 portrait's 148, get 5.4.
    /// </summary>
    public static float FontSize(float pageWidthMm) => pageWidthMm >= 190f ? 6.4f : 5.4f;
}
