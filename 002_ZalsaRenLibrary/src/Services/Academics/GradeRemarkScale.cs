/*
 * Picks a class's active remark bands and maps a subject average to the highest band whose start
 * it reaches, then prints that band's code or wording. The usual path is ForClass to build the
 * sorted scale, Resolve to choose a band, and TextOf or CodeOf to print it. Bands and CloseRanges
 * both derive each band's top from the next band's start rather than reading stored maxima. Bands
 * only reports these ranges, while CloseRanges writes them onto the rows. Problems reports faults
 * by the band's position in the list as given.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Maps a subject average on the 0–20 scale to a remark band. Each band has a
/// <b>code</b> (CNA / CAA / CA / CWA / CVWA) and a wording in English and
/// French. The type also checks a school's band table and closes its ranges.
/// </summary>
public static class GradeRemarkScale
{
    /// <summary>At most sixteen characters of code.</summary>
    public const int MaxCodeLength = 16;

    /// <summary>
    /// The active bands for a class, ordered by starting average. These are
    /// the class's own rows when <paramref name="classId"/> has any. Otherwise
    /// they are the school-wide rows, which name no class.
    /// </summary>
    public static IReadOnlyList<GradeRemark> ForClass(
        IEnumerable<GradeRemark> remarks, long? classId)
    {
        // Inactive rows are dropped first, so a class whose only own rows are inactive falls back
        // to the school-wide rows.
        List<GradeRemark> active = remarks.Where(r => r.IsActive).ToList();
        // A null classId never matches class rows, so it always gets the school-wide scale.
        List<GradeRemark> own = classId is { } id
            ? active.Where(r => r.ClassId == id).ToList()
            : [];
        return (own.Count > 0 ? own : active.Where(r => r.ClassId is null).ToList())
            .OrderBy(r => r.MinAverage).ToList();
    }

    /// <summary>
    /// The remark an <paramref name="average"/> earns: the highest band whose
    /// start it has reached. An average below every band gets the lowest band.
    /// Null for an empty scale.
    /// </summary>
    public static GradeRemark? Resolve(IReadOnlyList<GradeRemark> scale, double average)
    {
        // An empty scale has no lowest band to fall back on, so it returns null here.
        if (scale.Count == 0) return null;
        // The tolerance lets an average such as 13.9999999999 still reach the band starting at 14.
        // With the standard scale, 13.5 checks 18, then 14, then stops at 12 and gets CA.
        GradeRemark? band = scale.OrderByDescending(r => r.MinAverage)
            .FirstOrDefault(r => average >= r.MinAverage - 1e-9);
        // Reached only when the average is below every start, for example -1, which gets the band
        // starting at 0.
        return band ?? scale.OrderBy(r => r.MinAverage).First();
    }

    // ---- the line the student reads ----------------------------------------

    /// <summary>
    /// The wording in one language, falling back to the other.
    /// </summary>
    public static string TextOf(GradeRemark? remark, string lang)
    {
        if (remark is null) return string.Empty;
        // Any language other than "fr" in any case, including null, reads English first.
        bool french = string.Equals(lang, "fr", StringComparison.OrdinalIgnoreCase);
        string first = french ? remark.RemarkFr : remark.RemarkEn;
        if (!string.IsNullOrWhiteSpace(first)) return first;
        // If both wordings are blank, the blank fallback is returned as it stands.
        return french ? remark.RemarkEn : remark.RemarkFr;
    }

    /// <summary>
    /// The level the line prints, which is the band's <b>code</b>. It falls
    /// back to the wording, so a row without a code still prints something.
    /// </summary>
    public static string CodeOf(GradeRemark? remark, string lang)
    {
        if (remark is null) return string.Empty;
        // A blank code prints the wording instead, following TextOf's language fallback.
        return string.IsNullOrWhiteSpace(remark.Code) ? TextOf(remark, lang) : remark.Code;
    }

    /// <summary>
    /// Every band's <b>range</b>, with its <b>code</b> and <b>wording</b>,
    /// highest band first. A range runs from the band's start to just below
    /// the next band's start. The last range closes at 20.
    /// </summary>
    public static IReadOnlyList<RemarkBand> Bands(
        IReadOnlyList<GradeRemark> scale, string lang)
    {
        List<GradeRemark> sorted = scale.OrderBy(r => r.MinAverage).ToList();
        var bands = new List<RemarkBand>(sorted.Count);
        for (int i = 0; i < sorted.Count; i++)
        {
            // Each top is the next start minus 0.01, rounded to two places. With the standard
            // scale, the band at 12 runs to 13.99 and the band at 18 runs to 20.
            double top = i + 1 < sorted.Count ? sorted[i + 1].MinAverage - 0.01 : 20;
            bands.Add(new RemarkBand(
                sorted[i].MinAverage, Math.Round(top, 2), sorted[i].Code, TextOf(sorted[i], lang)));
        }
        // Ranges are built from lowest to highest, then reversed so the highest band comes first.
        bands.Reverse();
        return bands;
    }

    /// <summary>
    /// The default five-band scale (CNA / CAA / CA / CWA / CVWA) in English
    /// and French. Nothing is stored.
    /// </summary>
    public static IReadOnlyList<GradeRemark> Standard(
        long schoolId, long? classId = null)
    {
        (double Min, string Code, string En, string Fr)[] bands =
        [
            (0,  "CNA",  "Competence not acquired",         "Compétence non acquise"),
            (10, "CAA",  "Competence averagely acquired",   "Compétence moyennement acquise"),
            (12, "CA",   "Competence acquired",             "Compétence acquise"),
            (14, "CWA",  "Competence well acquired",        "Compétence bien acquise"),
            (18, "CVWA", "Competence very well acquired",   "Compétence très bien acquise"),
        ];
        // Tops follow the same rule as Bands, so the maxima here are 9.99, 11.99, 13.99, 17.99 and
        // 20.
        return bands.Select((b, i) => new GradeRemark
        {
            SchoolId = schoolId,
            ClassId = classId,
            MinAverage = b.Min,
            MaxAverage = i + 1 < bands.Length ? bands[i + 1].Min - 0.01 : 20,
            Code = b.Code,
            RemarkEn = b.En,
            RemarkFr = b.Fr,
            IsActive = true,
        }).ToList();
    }

    // ---- the repartition the teacher edits ---------------------------------

    /// <summary>
    /// Every fault in the band table, with the <b>index of the band</b> it
    /// sits on. The faults are:
    /// a start outside 0–20,
    /// a start shared with an earlier band,
    /// no wording in either language,
    /// a code longer than <see cref="MaxCodeLength"/>.
    /// </summary>
    public static IReadOnlyList<RemarkScaleProblem> Problems(IReadOnlyList<GradeRemark> scale)
    {
        var problems = new List<RemarkScaleProblem>();
        for (int i = 0; i < scale.Count; i++)
        {
            GradeRemark band = scale[i];
            // NaN is tested on its own because comparisons with NaN are always false and would let
            // it pass the range test.
            if (double.IsNaN(band.MinAverage)
                || band.MinAverage < 0 || band.MinAverage > 20)
            {
                problems.Add(new RemarkScaleProblem(RemarkScaleIssue.StartOutOfRange, i));
            }
            // Starts less than 0.005 apart count as shared. Only the later band is flagged, so 12
            // followed by 12.004 flags the second index.
            if (scale.Take(i).Any(other => Math.Abs(other.MinAverage - band.MinAverage) < 0.005))
            {
                problems.Add(new RemarkScaleProblem(RemarkScaleIssue.SameStart, i));
            }
            if (string.IsNullOrWhiteSpace(band.RemarkEn)
                && string.IsNullOrWhiteSpace(band.RemarkFr))
            {
                problems.Add(new RemarkScaleProblem(RemarkScaleIssue.NoWording, i));
            }
            // A null code counts as empty, and surrounding spaces do not count towards the length.
            string code = (band.Code ?? string.Empty).Trim();
            if (code.Length > MaxCodeLength)
            {
                problems.Add(new RemarkScaleProblem(RemarkScaleIssue.CodeTooLong, i));
            }
        }
        return problems;
    }

    /// <summary>
    /// Closes every band just below where the next one opens. The last band
    /// closes at <b>20</b>.
    /// </summary>
    public static void CloseRanges(IList<GradeRemark> scale)
    {
        // Sorting into a new list leaves the caller's order unchanged. Because the rows are shared
        // objects, the MaxAverage values written below land on the caller's rows.
        List<GradeRemark> sorted = scale.OrderBy(r => r.MinAverage).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            // Two bands with the same start give the first one a top below its own start.
            sorted[i].MaxAverage = i + 1 < sorted.Count
                ? Math.Round(sorted[i + 1].MinAverage - 0.01, 2)
                : 20;
        }
    }
}
