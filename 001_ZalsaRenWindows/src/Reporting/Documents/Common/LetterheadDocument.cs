/*
 * Supplies the school identity for the letterhead. For returns a letterhead unchanged, wraps the
 * School of an ISchoolDocument, and returns null for anything else, including null.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Common;

/// <summary>
/// The data source for the school letterhead block, taken from any document that
/// carries the school's identity.
/// </summary>
public sealed class LetterheadDocument
{
    public SchoolIdentity School { get; set; } = new();

    public static LetterheadDocument? For(object? document) => document switch
    {
        LetterheadDocument ld => ld,
        ISchoolDocument doc => new LetterheadDocument { School = doc.School },
        _ => null,
    };
}
