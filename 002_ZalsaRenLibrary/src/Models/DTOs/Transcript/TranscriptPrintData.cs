/*
 * One student's transcript for printing: identity, one block per schooling year (its session and
 * exam columns, one row per subject with its session scores, and the year's figures), and the
 * cumulative average across the years.
 */
namespace ZalsaRen.Library.Models.DTOs.Transcript;

/// <summary>
/// Carries one student's transcript as nested plain objects. The student holds year blocks, and
/// each block holds session columns, each with its own exam columns, plus subject rows. Each
/// subject row holds one score per session, and each score holds one mark per exam. Every list
/// starts as an empty array and every text as an empty string, so a partly filled transcript has no
/// null collections or names. Averages, positions and marks are nullable, so a missing value stays
/// distinct from zero.
/// </summary>
public class TranscriptPrintData
{
    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    public string DateOfBirth { get; set; } = string.Empty;

    public string PlaceOfBirth { get; set; } = string.Empty;

    public string? PhotoPath { get; set; }

    public string CurrentClassName { get; set; } = string.Empty;

    /// <summary>Oldest year first.</summary>
    public IReadOnlyList<TranscriptYearBlock> Years { get; set; } = Array.Empty<TranscriptYearBlock>();

    public string PeriodLabel { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike a year block's TotalCoefficient and TotalMarks, which read 0 when never
    /// set.
    /// </summary>
    public double? CumulativeAverage { get; set; }

    public string CumulativeRemark { get; set; } = string.Empty;
}

public class TranscriptYearBlock
{
    public long AcademicYearId { get; set; }

    public string AcademicYear { get; set; } = string.Empty;

    public long ClassId { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public string ClassCode { get; set; } = string.Empty;

    public string OptionName { get; set; } = string.Empty;

    /// <summary>
    /// Each subject row's SessionScores is matched to this list by index. Adding, removing or
    /// reordering a session here needs the same change in every row of Subjects, or scores print
    /// under the wrong column.
    /// </summary>
    public IReadOnlyList<TranscriptSessionColumn> Sessions { get; set; } = Array.Empty<TranscriptSessionColumn>();

    public IReadOnlyList<TranscriptSubjectRow> Subjects { get; set; } = Array.Empty<TranscriptSubjectRow>();

    public double? AnnualAverage { get; set; }

    public int? AnnualPosition { get; set; }

    /// <summary>
    /// Not nullable, so a block whose class size was never filled reads 0 while AnnualPosition can
    /// stay null.
    /// </summary>
    public int ClassSize { get; set; }

    public string AnnualRemark { get; set; } = string.Empty;

    public int TotalCoefficient { get; set; }

    public double TotalMarks { get; set; }
}

public class TranscriptSessionColumn
{
    public long SessionId { get; set; }

    public string SessionName { get; set; } = string.Empty;

    public string SessionCode { get; set; } = string.Empty;

    public double SessionRatio { get; set; }

    public bool IsRegular { get; set; }

    /// <summary>
    /// The matching TranscriptSessionScore.ExamMarks is indexed against this list. Two exams here
    /// mean two marks there, the first printed under the first exam column.
    /// </summary>
    public IReadOnlyList<TranscriptExamColumn> Exams { get; set; } = Array.Empty<TranscriptExamColumn>();
}

public class TranscriptExamColumn
{
    public long ExamId { get; set; }

    public string ExamName { get; set; } = string.Empty;

    public string ExamCode { get; set; } = string.Empty;

    public int ExamTotal { get; set; }
}

public class TranscriptSubjectRow
{
    public long SubjectId { get; set; }

    public string SubjectTitle { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public int CategoryOrder { get; set; }

    public int Coefficient { get; set; }

    /// <summary>One per session column, in the same order.</summary>
    public IReadOnlyList<TranscriptSessionScore> SessionScores { get; set; } = Array.Empty<TranscriptSessionScore>();

    public double? AnnualAverage { get; set; }

    public double? AnnualTotal { get; set; }

    public string Remark { get; set; } = string.Empty;

    public string RemarkCode { get; set; } = string.Empty;
}

public class TranscriptSessionScore
{
    public long SessionId { get; set; }

    /// <summary>One per exam column of the session.</summary>
    public IReadOnlyList<double?> ExamMarks { get; set; } = Array.Empty<double?>();

    public double? SessionAverage { get; set; }
}
