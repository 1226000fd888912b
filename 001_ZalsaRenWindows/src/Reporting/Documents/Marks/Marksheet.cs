/*
 * Holds a class marksheet as a grid: exams are the columns, students the rows, and each student's
 * Marks line up with Exams by index. Student and class averages are recomputed from the mark cells
 * on every read. The per-exam Entered and Average figures are stored instead, and they change only
 * when Summarise runs after the marks are filled in. A cell made by MarksheetMark.Of keeps a real
 * zero apart from an empty cell through HasMark.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>
/// The class marksheet: the course's exams as the columns, the class's students as the rows, a mark
/// in each cell.
/// </summary>
public sealed class MarksheetDocument : ISchoolDocument
{
    /// <summary>The school the sheet belongs to.</summary>
    public SchoolIdentity School { get; set; } = new();
    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Subject code")]
    public string SubjectCode { get; set; } = string.Empty;

    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;

    [DisplayName("Teachers")]
    public string Teachers { get; set; } = string.Empty;

    [DisplayName("Teachers' telephone")]
    public string TeacherPhones { get; set; } = string.Empty;

    /// <summary>The students, in class-list order.</summary>
    public List<MarksheetStudent> Students { get; set; } = [];

    /// <summary>The course's exams, in column order.</summary>
    public List<MarksheetExam> Exams { get; set; } = [];

    public double Coefficient { get; set; }

    /// <summary>The total the course is marked out of, 20 unless set otherwise.</summary>
    [DisplayName("Total mark")]
    public double TotalMark { get; set; } = 20;
    /// <summary>
    /// Each read returns a new one-item list holding this document, so the sheet can be bound where
    /// a collection of records is expected.
    /// </summary>
    public List<MarksheetDocument> Sheet { get => [this]; }

    [DisplayName("Number of students")]
    public int StudentCount { get => Students.Count; }

    /// <summary>The cells still waiting for a mark, across the whole sheet.</summary>
    [DisplayName("Marks missing")]
    public int Missing { get => Students.Sum(s => s.Marks.Count(m => !m.HasMark)); }

    /// <summary>The class's overall average, as a fraction from 0 to 1.</summary>
    [DisplayName("Class average")]
    public double AverageRatio
    {
        // Every student weighs the same, however many marks each has. Students with no usable mark
        // are left out, and the rest's ratios are averaged, e.g. 0.5 and 0.8 give 0.65. With
        // nobody averaged it returns 0, which HasAverage tells apart from a true zero.
        get
        {
            List<MarksheetStudent> done = Students.Where(s => s.HasAverage).ToList();
            return done.Count == 0 ? 0 : done.Average(s => s.AverageRatio);
        }
    }

    [DisplayName("Has a class average")]
    public bool HasAverage { get => Students.Any(s => s.HasAverage); }

    /// <summary>
    /// Scales the ratio to 20 and rounds to two places with Math.Round's default to-even rule, e.g.
    /// 0.6234 gives 12.47.
    /// </summary>
    [DisplayName("Class average out of 20")]
    public double AverageOutOf20 { get => Math.Round(AverageRatio * 20, 2); }

    /// <summary>
    /// Works out each exam's entered count and average from the marks on the sheet, so the totals
    /// row never disagrees with the grid above it.
    /// </summary>
    public MarksheetDocument Summarise()
    {
        // A student whose Marks list is shorter than Exams adds nothing to the later columns.
        for (int e = 0; e < Exams.Count; e++)
        {
            // ToList runs the query at once inside the loop; the lambdas capture e, so a query
            // read later would see a later value of e.
            List<double> marks = Students.Select(s => e < s.Marks.Count ? s.Marks[e] : null)
                .Where((MarksheetMark? m) => m != null && m.HasMark)
                .Select((MarksheetMark? m) => m!.Value)
                .ToList();
            // An exam nobody has marked ends with Entered 0 and Average 0, and its HasMarks then
            // reads false.
            Exams[e].Entered = marks.Count;
            Exams[e].Average = marks.Count == 0 ? 0 : marks.Average();
        }

        return this;
    }
}

/// <summary>One column of the marksheet: an exam the course sits.</summary>
public sealed class MarksheetExam
{
    /// <summary>The exam's type code.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>The exam's title.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The mark the exam is out of.</summary>
    [DisplayName("Out of")]
    public double Total { get; set; }

    /// <summary>How many of the students have a mark in it yet.</summary>
    [DisplayName("Marks entered")]
    public int Entered { get; set; }

    /// <summary>The class's average in it.</summary>
    [DisplayName("Class average")]
    public double Average { get; set; }

    [DisplayName("Has marks")]
    public bool HasMarks { get => Entered > 0; }
}

/// <summary>One row of the marksheet: a student, with a mark for each exam.</summary>
public sealed class MarksheetStudent
{
    [DisplayName("Student")]
    public string Name { get; set; } = string.Empty;

    /// <summary>One mark per exam, in the same order as the sheet's exams; an exam never marked holds no mark.</summary>
    public List<MarksheetMark> Marks { get; set; } = [];

    /// <summary>The student's average over the marks entered, as a fraction from 0 to 1.</summary>
    [DisplayName("Average")]
    public double AverageRatio
    {
        // Averages each mark's fraction of its own total, so every exam counts equally whatever it
        // is out of: 15/20 and 5/10 give (0.75 + 0.5) / 2 = 0.625, or 12.5 out of 20. Marks whose
        // total is zero or less are skipped, which keeps the division away from zero.
        get
        {
            List<MarksheetMark> done = Marks.Where(m => m.HasMark && m.Total > 0).ToList();
            return done.Count == 0 ? 0 : done.Average(m => m.Value / m.Total);
        }
    }

    /// <summary>
    /// Uses the same filter as AverageRatio, so it is true exactly when that average comes from at
    /// least one mark rather than from the empty-case 0.
    /// </summary>
    [DisplayName("Has an average")]
    public bool HasAverage { get => Marks.Any(m => m.HasMark && m.Total > 0); }

    /// <summary>
    /// Gives null rather than 0 when nothing is marked, so an empty row prints blank instead of a
    /// zero average.
    /// </summary>
    [DisplayName("Average out of 20")]
    public double? AverageOutOf20 { get => HasAverage ? Math.Round(AverageRatio * 20, 2) : null; }

    /// <summary>True when the student averages under a half.</summary>
    [DisplayName("Is below average")]
    public bool IsBelowHalf { get => HasAverage && AverageRatio < 0.5; }
}

/// <summary>One cell of the marksheet: a mark in an exam, or the cell left empty.</summary>
public sealed class MarksheetMark
{
    public double Value { get; set; }

    [DisplayName("Has a mark")]
    public bool HasMark { get; set; }

    /// <summary>The mark as shown: empty in a cell never marked, the number otherwise.</summary>
    [DisplayName("Mark")]
    public double? Entered { get => HasMark ? Value : null; }

    [DisplayName("Out of")]
    public double Total { get; set; }

    /// <summary>True when the student has the mark but under half of it.</summary>
    [DisplayName("Is below half")]
    public bool IsBelowHalf { get => HasMark && Total > 0 && Value < Total / 2; }

    /// <summary>
    /// A null mark gives Value 0 and HasMark false; any number, 0 included, counts as entered.
    /// </summary>
    public static MarksheetMark Of(double? mark, double total)
        => new() { Value = mark ?? 0, HasMark = mark.HasValue, Total = total };
}
