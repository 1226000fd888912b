/*
 * Describes the fixed set of demo schools the importer can load, each pairing a school Id with the
 * workbook file that holds its data.
 */
namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// A pre-defined school profile that knows which Excel workbook should be imported for it.
/// The workbooks ship in Assets/DemoData/ under the application directory.
/// </summary>
public sealed class DemoSchoolTemplate
{
    /// <summary>
    /// Must equal the Id in the first row of the workbook's schools sheet, or validation fails. The
    /// same Id is deleted before a re-import.
    /// </summary>
    public long SchoolId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Resolved as AppContext.BaseDirectory, then Assets, then DemoData, then this file name.
    /// </summary>
    public string WorkbookFileName { get; init; } = string.Empty;
    /// <summary>
    /// The importer never reads IconKind, Description or EstimatedStudentCount; it uses SchoolId,
    /// WorkbookFileName and DisplayName.
    /// </summary>
    public string IconKind { get; init; } = "SchoolOutline";
    public int EstimatedStudentCount { get; init; }

    /// <summary>
    /// Static and shared by every caller; DemoDataImportService.Templates returns this same list.
    /// </summary>
    public static readonly IReadOnlyList<DemoSchoolTemplate> All = new[]
    {
        new DemoSchoolTemplate
        {
            SchoolId = 100,
            DisplayName = "Primary School",
            Description = "A complete demo primary school with departments, classes, fees and pupils.",
            EstimatedStudentCount = 250,
            WorkbookFileName = "primary_school.xlsx",
            IconKind = "SchoolOutline"
        },
        new DemoSchoolTemplate
        {
            SchoolId = 101,
            DisplayName = "Secondary School",
            Description = "A full secondary school dataset with options, subjects, exams and marks.",
            EstimatedStudentCount = 600,
            WorkbookFileName = "secondary_school.xlsx",
            IconKind = "AccountSchoolOutline"
        },
        new DemoSchoolTemplate
        {
            SchoolId = 103,
            DisplayName = "University",
            Description = "A university demo dataset with departments, course enrollment and finance.",
            EstimatedStudentCount = 1200,
            WorkbookFileName = "university_school.xlsx",
            IconKind = "School"
        }
    };
}
