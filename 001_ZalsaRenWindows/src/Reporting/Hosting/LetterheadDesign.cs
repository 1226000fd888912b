/*
 * Lists the three letterhead designs on offer, each pairing a code and name with a report engine
 * design file path, and resolves a stored setting to one of them. Find compares codes ignoring
 * case, and falls back to Official for a null, empty or unknown code, so a caller always gets a
 * design.
 */
namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>One of the letterhead designs the app offers.</summary>
/// <remarks>
/// Each one is a report engine design file.
/// </remarks>
public sealed record LetterheadDesign(string Code, string Name, string Description, string TemplatePath);

/// <summary>The letterhead designs, and the one used where the settings say nothing.</summary>
public static class LetterheadCatalog
{
    /// <summary>
    /// Find matches on the code, so renaming one makes stored settings with the old code resolve to
    /// the default.
    /// </summary>
    public static readonly LetterheadDesign Official = new("Official", "Official", "The state heading in English on the left and French on the right, the school logo in the middle, and the school's name and details beneath.", "Letterheads/Letterhead.Official.smrt.json");
    public static readonly LetterheadDesign Classic = new("Classic", "Classic", "The school's name in capitals between its logo and emblem, the motto and details beneath, and a double rule.", "Letterheads/Letterhead.Classic.smrt.json");
    public static readonly LetterheadDesign Modern = new("Modern", "Modern", "A coloured band with the logo, and the school's name, details and motto in white.", "Letterheads/Letterhead.Modern.smrt.json");

    /// <summary>
    /// A new list is built on each read; Find searches it in this order.
    /// </summary>
    public static IReadOnlyList<LetterheadDesign> All => [Official, Classic, Modern];

    /// <summary>The one a missing or unknown setting stands for.</summary>
    public static LetterheadDesign Default => Official;

    /// <summary>The design with that code, the default when there is none.</summary>
    public static LetterheadDesign Find(string? code) => All.FirstOrDefault(d => string.Equals(d.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Default;
}
