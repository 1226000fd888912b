/*
 * Lets report code reach any document's school identity through one property.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Common;

/// <summary>
/// A report's own school-identity payload.
/// </summary>
public interface ISchoolDocument
{
    SchoolIdentity School { get; }
}
