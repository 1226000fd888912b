/*
 * Describes each page size in millimetres, derives its body limits and content width, and finds
 * the size matching given page dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>Fixed band heights and usable content width per band.</summary>
public sealed record ReportBandSize(string Name,
    float Width,
    float Height,
    float LetterheadHeight,
    float FooterHeight,
    float Margin,
    float BottomMargin,
    float RunningHeaderHeight)
{
    /// <summary>
    /// The body starts right under the letterhead, so A4 portrait's body spans 48 to 285 (297 minus
    /// the 12 footer).
    /// </summary>
    public float BodyTop => LetterheadHeight;
    public float BodyBottom => Height - FooterHeight;
    /// <summary>
    /// The margin applies on both sides, so A4 portrait gives 210 - 24 = 186.
    /// </summary>
    public float ContentWidth => Width - (2f * Margin);
}

/// <summary>Single source of truth for band metrics.</summary>
public static class ReportBands
{
    public const string A4Portrait = "A4Portrait";
    public const string A4Landscape = "A4Landscape";
    public const string A5Portrait = "A5Portrait";
    public const string A5Landscape = "A5Landscape";

    public static readonly IReadOnlyList<ReportBandSize> Sizes =
    [
        new(A4Portrait, 210f, 297f, 48f, 12f, 12f, 5f, 18f),
        new(A4Landscape, 297f, 210f, 38f, 12f, 12f, 5f, 16f),
        new(A5Portrait, 148f, 210f, 36f, 9f, 8f, 3.5f, 14f),
        new(A5Landscape, 210f, 148f, 28f, 9f, 8f, 3.5f, 13f),
    ];

    /// <summary>
    /// Matches within 1 mm on each side without swapping axes, so 297 by 210 finds only
    /// A4Landscape. Returns null when nothing matches.
    /// </summary>
    public static ReportBandSize For(float widthMm, float heightMm)
        => Sizes.FirstOrDefault(s => Math.Abs(s.Width - widthMm) < 1f && Math.Abs(s.Height - heightMm) < 1f);
}
