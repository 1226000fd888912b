/*
 * Plain data holders for the report-card table: one row per student with identity, initials and an
 * accent colour string, a ranking position, one SessionCellViewModel per session, and the annual
 * average as both text and number with its remark and failing flag. No member holds logic, so
 * every value comes from whoever fills the row. Session cells default their average text to an em
 * dash, so a session without a value still shows something, and both classes use the same default
 * colour string for their accent and chip.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// One row of the student report cards: a student, their session averages and the annual result.
/// </summary>
public class StudentReportCardRowViewModel
{
    /// <summary>
    /// StudentId
    /// </summary>
    public long StudentId { get; set; }

    /// <summary>
    /// FullName
    /// </summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>
    /// StudentCode
    /// </summary>
    public string StudentCode { get; set; } = string.Empty;

    /// <summary>
    /// ClassCode
    /// </summary>
    public string ClassCode { get; set; } = string.Empty;

    /// <summary>
    /// Initials
    /// </summary>
    public string Initials { get; set; } = string.Empty;

    /// <summary>
    /// AccentBrush
    /// </summary>
    public string AccentBrush { get; set; } = "#2196F3";


    /// <summary>
    /// Position
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// SessionCells
    /// </summary>
    public List<SessionCellViewModel> SessionCells { get; set; } = new();

    /// <summary>
    /// AnnualAverageText
    /// </summary>
    public string AnnualAverageText { get; set; } = string.Empty;

    /// <summary>
    /// AverageValue
    /// </summary>
    public double AverageValue { get; set; }

    /// <summary>
    /// AnnualRemark
    /// </summary>
    public string AnnualRemark { get; set; } = string.Empty;

    /// <summary>
    /// AnnualIsFailingAverage
    /// </summary>
    public bool AnnualIsFailingAverage { get; set; }
    /// <summary>
    /// A plain flag; nothing in this class sets or reads it.
    /// </summary>
    public bool IsAllSessions { get; set; }
}

/// <summary>
/// One session's average for a student, shown as a coloured chip.
/// </summary>
public class SessionCellViewModel
{
    /// <summary>
    /// SessionCode
    /// </summary>
    public string SessionCode { get; set; } = string.Empty;

    /// <summary>
    /// AverageText
    /// </summary>
    public string AverageText { get; set; } = "—";

    /// <summary>
    /// Remark
    /// </summary>
    public string Remark { get; set; } = string.Empty;

    /// <summary>
    /// HasAbsentMarks
    /// </summary>
    public bool HasAbsentMarks { get; set; }

    /// <summary>
    /// ChipColor
    /// </summary>
    public string ChipColor { get; set; } = "#2196F3";

    /// <summary>
    /// IsFailingAverage
    /// </summary>
    public bool IsFailingAverage { get; set; }
}
