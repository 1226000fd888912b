/*
 * Describes one student's transcript as a tree of plain objects that the page binds to. The
 * document holds the student's details and a list of years, each year holds its columns and its
 * subject rows, and each subject row holds its cells. Stored values come from whoever fills the
 * model. Every Has, Is and count property is computed from them on each read, so they never go
 * stale and cannot be set. Nothing here calculates averages, totals or positions; they arrive
 * already worked out.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>
/// A complete transcript for one student. Every element on the page reads from
/// it by its property name.
/// </summary>
public sealed class TranscriptDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;

    [DisplayName("Matricule")]
    public string StudentCode { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    /// <summary>
    /// Both gender tests go through the GenderCount helpers of the lists, so a transcript treats
    /// genders exactly as the class and staff lists do.
    /// </summary>
    [DisplayName("Is a boy")]
    public bool IsMale => Lists.GenderCount.IsMale(Gender);

    [DisplayName("Is a girl")]
    public bool IsFemale => Lists.GenderCount.IsFemale(Gender);

    [DisplayName("Date of birth")]
    public string DateOfBirth { get; set; } = string.Empty;

    [DisplayName("Place of birth")]
    public string PlaceOfBirth { get; set; } = string.Empty;

    [DisplayName("Current class")]
    public string CurrentClass { get; set; } = string.Empty;

    [DisplayName("Period")]
    public string PeriodLabel { get; set; } = string.Empty;

    public ReportImage? Photo { get; set; }

    /// <summary>
    /// Reads true only when a photo object was supplied, so the page can test for a photo by name
    /// without a null check of its own.
    /// </summary>
    [DisplayName("Has a photo")]
    public bool HasPhoto => Photo is not null;

    public List<TranscriptYear> Years { get; set; } = new();

    [DisplayName("Years covered")]
    public int YearsCovered => Years.Count;

    [DisplayName("Cumulative average")]
    public double? CumulativeAverage { get; set; }

    /// <summary>
    /// A missing average and a real 0 differ here: an average of 0 still reads true, and only null
    /// reads false.
    /// </summary>
    [DisplayName("Has a cumulative average")]
    public bool HasCumulative => CumulativeAverage is not null;

    [DisplayName("Cumulative remark")]
    public string CumulativeRemark { get; set; } = string.Empty;

    [DisplayName("Verification link")]
    [Description("Encoded in the QR code. A signed link to the page that confirms the school issued it.")]
    public string QrContent { get; set; } = string.Empty;
}

/// <summary>
/// One academic year of the transcript.
/// </summary>
public sealed class TranscriptYear
{
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Option")]
    public string OptionName { get; set; } = string.Empty;

    public double? Average { get; set; }

    [DisplayName("Has an average")]
    public bool HasAverage => Average is not null;

    /// <summary>
    /// Strictly below 10: 9.99 is failing, 10 is not, and a year with no average is never failing.
    /// </summary>
    [DisplayName("Is below average")]
    public bool IsFailing => Average is not null && Average < 10;

    public int Position { get; set; }

    /// <summary>
    /// Position 0 is the int default and reads as unranked, so a year filled without a rank shows
    /// no position; negative values read the same way.
    /// </summary>
    [DisplayName("Is ranked")]
    public bool HasPosition => Position > 0;

    [DisplayName("Class size")]
    public int ClassSize { get; set; }

    [DisplayName("Total coefficient")]
    public int TotalCoefficient { get; set; }

    [DisplayName("Total marks")]
    public double TotalMarks { get; set; }

    /// <summary>
    /// The columns of the transcript — the exams and the term averages.
    /// </summary>
    public List<TranscriptColumn> Columns { get; set; } = new();

    /// <summary>
    /// The subjects, together with the headings of their groups.
    /// </summary>
    public List<TranscriptSubject> Subjects { get; set; } = new();

    /// <summary>
    /// The remark for that year.
    /// </summary>
    public string Remark { get; set; } = string.Empty;
}

/// <summary>
/// One column of the transcript — a sequence, or a term's average.
/// </summary>
public sealed class TranscriptColumn
{
    public string Exam { get; set; } = string.Empty;

    public string Term { get; set; } = string.Empty;

    /// <summary>
    /// Each TranscriptCell keeps its own IsAverage flag instead of looking this one up, so a cell
    /// can be styled from its own data; the two flags are set separately.
    /// </summary>
    [DisplayName("Is a term average")]
    public bool IsAverage { get; set; }
}

/// <summary>
/// One subject — or, when <see cref="IsGroupHeading"/> is true, the heading of
/// the block that follows it.
/// </summary>
public sealed class TranscriptSubject
{
    [DisplayName("Is a group heading")]
    public bool IsGroupHeading { get; set; }

    /// <summary>
    /// The negation of IsGroupHeading, so every row in Subjects is exactly one of the two kinds and
    /// the page can test for either by name.
    /// </summary>
    [DisplayName("Is a subject")]
    public bool IsSubject => !IsGroupHeading;

    [DisplayName("Group number")]
    public int GroupIndex { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public int Coefficient { get; set; }

    /// <summary>
    /// One mark for every column.
    /// </summary>
    public List<TranscriptCell> Cells { get; set; } = new();

    public double? Average { get; set; }

    [DisplayName("Has an average")]
    public bool HasAverage => Average is not null;

    /// <summary>
    /// Uses the same threshold as the year: an average of 9.5 is failing, 10 is not, and a subject
    /// with no average is never failing.
    /// </summary>
    [DisplayName("Is below average")]
    public bool IsFailing => Average is not null && Average < 10;

    /// <summary>
    /// Stored rather than derived from Average and Coefficient, so the two agree only if the code
    /// that fills the model makes them agree.
    /// </summary>
    public double? Total { get; set; }

    public string Remark { get; set; } = string.Empty;
}

/// <summary>
/// One box. Empty when the student was not marked in that sequence.
/// </summary>
public sealed class TranscriptCell
{
    public double? Value { get; set; }

    /// <summary>
    /// True for a term's average.
    /// </summary>
    [DisplayName("Is a term average")]
    public bool IsAverage { get; set; }

    [DisplayName("Has a mark")]
    public bool HasMark => Value is not null;

    /// <summary>
    /// Only term-average cells can fail: a sequence mark of 7 reads false, a term average of 7
    /// reads true, and an empty cell never matches &lt; 10.
    /// </summary>
    [DisplayName("Is failing")]
    public bool IsFailing => IsAverage && Value is < 10;
}
