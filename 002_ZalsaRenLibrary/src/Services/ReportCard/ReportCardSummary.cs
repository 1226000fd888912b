/*
 * Carries class-wide report card totals; Empty is the all-zero result used when nothing can be
 * summarised.
 */
namespace ZalsaRen.Library.Services.ReportCard;

public sealed record ReportCardSummary(
    int StudentCount, int MarkedCount, double ClassAverage,
    double PassRate, double TopScore, string TopStudent)
{
    public static readonly ReportCardSummary Empty
        = new(0, 0, 0, 0, 0, string.Empty);
}
