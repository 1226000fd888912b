/*
 * Shapes the broadsheet handed to the front end: subject column headers, one row per student and
 * class-wide KPIs. Cells are read by position, so Rows[i].Marks[j] belongs to Subjects[j]. A row
 * whose Marks count differs from Subjects breaks that alignment. Defaults give an empty grid with
 * zeroed KPIs instead of nulls.
 */
namespace ZalsaRen.Library.Models.DTOs.Broadsheet;

/// <summary>
/// Multi-subject × multi-student mark matrix with averages, positions and KPIs.
/// <see cref="Subjects"/> is an ordered column header, <see cref="BroadsheetStudentRow.Marks"/>
/// is one cell per column in the same order.
/// </summary>
public class BroadsheetResult
{
    public IReadOnlyList<BroadsheetSubjectColumn> Subjects { get; set; } = Array.Empty<BroadsheetSubjectColumn>();
    public IReadOnlyList<BroadsheetStudentRow>    Rows     { get; set; } = Array.Empty<BroadsheetStudentRow>();
    public BroadsheetKpis                         Kpis     { get; set; } = new();
}

public class BroadsheetSubjectColumn
{
    public long    SubjectId     { get; set; }
    public string  SubjectCode   { get; set; } = string.Empty;
    public string  SubjectTitle  { get; set; } = string.Empty;
    /// <summary>
    /// These defaults apply whenever the filling code leaves the values unset.
    /// </summary>
    public int     Coefficient   { get; set; } = 1;
    public string  CategoryName  { get; set; } = string.Empty;
    public int     CategoryOrder { get; set; } = 999;
    /// <summary>
    /// TotalMark defaults to 20 and is a double, kept apart from the nullable integer ExamTotal.
    /// </summary>
    public double  TotalMark     { get; set; } = 20;
    public int?    ExamTotal     { get; set; }
    public int     PassCount     { get; set; }
    public int     TotalWithMark { get; set; }
    public string  TeacherNames  { get; set; } = string.Empty;
}

public class BroadsheetStudentRow
{
    public long   StudentId    { get; set; }
    public string StudentCode  { get; set; } = string.Empty;
    public string FullName     { get; set; } = string.Empty;
    public string ClassCode    { get; set; } = string.Empty;
    public int    Position     { get; set; }
    public double Average      { get; set; }
    public int    PapersWritten { get; set; }
    public int    PapersPassed  { get; set; }
    public IReadOnlyList<BroadsheetMarkCell> Marks { get; set; } = Array.Empty<BroadsheetMarkCell>();
    // Computed properties
    public bool HasMarks          => PapersWritten > 0;
    /// <summary>
    /// A student with no papers is never flagged as failing, whatever Average holds; the threshold
    /// is a fixed 10.0.
    /// </summary>
    public bool IsFailingAverage  => HasMarks && Average < 10.0;
    /// <summary>
    /// Rounded to one decimal: 7 passed of 9 written gives 77.8, and no papers written gives 0
    /// rather than a division by zero.
    /// </summary>
    public double PassPercentage  => PapersWritten > 0
        ? Math.Round(PapersPassed * 100.0 / PapersWritten, 1) : 0;
}

public class BroadsheetMarkCell
{
    public long    SubjectId     { get; set; }
    public double? Value         { get; set; }
    public bool    IsFailingMark { get; set; }
    // The cell's display text as the backend formatted it (e.g. "14.5",
    // "14.5/20", "—"). The front end prints this verbatim.
    public string  MarkText      { get; set; } = "—";
    // True when the cell carries a mark, so callers need not compare
    // MarkText against a literal "—".
    public bool    HasMark       { get; set; }
}

public class BroadsheetKpis
{
    public int    TotalStudents   { get; set; }
    public int    RankedStudents  { get; set; }
    public double ClassAverage    { get; set; }
    public double PassRate        { get; set; }
    public double TopScore        { get; set; }
}

/// <summary>
/// IsAllExams marks an entry standing for every exam together rather than a single one.
/// </summary>
public class BroadsheetExamPickerItem
{
    public long   Id          { get; set; }
    public string ExamCode    { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int    ExamTotal   { get; set; }
    public bool   IsAllExams  { get; set; }
}
