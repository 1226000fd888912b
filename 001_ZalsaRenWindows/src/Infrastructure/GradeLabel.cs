/*
 * Builds a short grade label: the trimmed code if present, else the trimmed name, else "Scale N"
 * for ids 1 through 10, else empty. For example, id 4 with a blank code and name gives "Scale 4".
 */
namespace ZalsaRen.Windows.Infrastructure;

public static class GradeLabel
{
    private const long MaxScaleOrdinal = 10;
    
    public static string Describe(long? gradeId, string? gradeCode, string? gradeName)
    {
        if (!string.IsNullOrWhiteSpace(gradeCode))
            return gradeCode.Trim();

        if (!string.IsNullOrWhiteSpace(gradeName))
            return gradeName.Trim();
        
        if (gradeId is { } id && id >= 1 && id <= MaxScaleOrdinal)
            return $"Scale {gradeId}";

        return string.Empty;
    }
}
