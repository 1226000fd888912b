/*
 * Every parameter has a default, so an empty call includes marks with blank school, year and
 * session.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

public sealed record MarkSheetWorkbookOptions(
    bool IncludeMarks = true,
    string? LanguageCode = null,
    string SchoolCode = "",
    string AcademicYear = "",
    string SessionName = "");
