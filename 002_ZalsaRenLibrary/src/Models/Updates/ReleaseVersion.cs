/*
 * A program version such as 2.3 or 2.3.1.0, compared part by part with missing parts taken as 0.
 * None (0.0.0.0) stands for a version that is not known.
 */
namespace ZalsaRen.Library.Models.Updates;

public readonly record struct ReleaseVersion(int Major, int Minor, int Build, int Revision) : IComparable<ReleaseVersion>
{
    public static ReleaseVersion None => default;

    public static bool TryParse(string? text, out ReleaseVersion version)
    {
        version = None;
        if (!System.Version.TryParse(text?.Trim(), out var parsed)) return false;
        version = new ReleaseVersion(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    public int CompareTo(ReleaseVersion other) =>
        (Major, Minor, Build, Revision).CompareTo((other.Major, other.Minor, other.Build, other.Revision));

    public static bool operator <(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        Revision > 0 ? $"{Major}.{Minor}.{Build}.{Revision}" : $"{Major}.{Minor}.{Build}";
}
