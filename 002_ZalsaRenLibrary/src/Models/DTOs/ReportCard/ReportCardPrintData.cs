/*
 * One pupil's complete report card for printing: personal details, the detail-table columns, one
 * row per subject with its category totals, the session summaries, the annual figures, the
 * promotion decision and every text already resolved.
 */
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Models.DTOs.ReportCard;

public class ReportCardPrintData
{
    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    /// <summary>Already formatted ("dd MMM yyyy"), or empty.</summary>
    public string DateOfBirth { get; set; } = string.Empty;

    public string PlaceOfBirth { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string GovUniqueIdentifier { get; set; } = string.Empty;

    public string? PhotoPath { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public string ClassCode { get; set; } = string.Empty;

    public string OptionName { get; set; } = string.Empty;

    /// <summary>Null on the annual card.</summary>
    public long? SessionId { get; set; }

    public string SessionName { get; set; } = string.Empty;

    public string SessionCode { get; set; } = string.Empty;

    /// <summary>The detail-table columns, at most five.</summary>
    public IReadOnlyList<ReportCardExamInfo> Exams { get; set; } = Array.Empty<ReportCardExamInfo>();

    public IReadOnlyList<ReportCardSubjectRow> SubjectRows { get; set; } = Array.Empty<ReportCardSubjectRow>();

    public int GrandTotalCoef { get; set; }

    public double GrandTotalMarks { get; set; }

    public int MarkedSubjectCount { get; set; }

    public int SubjectsPassed { get; set; }

    /// <summary>Null when no decision applies (a term card, or no rule fits).</summary>
    public PromotionDecision? Promotion { get; set; }

    public string NextClassName { get; set; } = string.Empty;

    public IReadOnlyList<ReportCardSessionSummary> SessionSummaries { get; set; } = Array.Empty<ReportCardSessionSummary>();

    public double? AnnualAverage { get; set; }

    public int? AnnualPosition { get; set; }

    public string AnnualRemark { get; set; } = string.Empty;

    public double ClassAverage { get; set; }

    public int TotalStudents { get; set; }

    public string OverallRemark { get; set; } = string.Empty;

    public string OverallRemarkCode { get; set; } = string.Empty;

    public IReadOnlyList<RemarkBand> RemarkScale { get; set; } = Array.Empty<RemarkBand>();

    public string QrContent { get; set; } = string.Empty;

    public long FeeBalance { get; set; }
}

/// <summary>One detail-table column: an exam of the picked session, or (SessionId set) a whole
/// regular session on the annual card.</summary>
public class ReportCardExamInfo
{
    public long? SessionId { get; set; }

    public long ExamId { get; set; }

    public string ExamName { get; set; } = string.Empty;

    public string ExamCode { get; set; } = string.Empty;

    public double ExamRatio { get; set; }

    public int ExamTotal { get; set; }

    /// <summary>1 to 5: which ExamMark column of a subject row it fills.</summary>
    public int SlotIndex { get; set; }
}

public class ReportCardSubjectRow
{
    public long SubjectId { get; set; }

    public string SubjectTitle { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    public int Coefficient { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public int CategoryOrder { get; set; }

    public string TeacherName { get; set; } = string.Empty;

    public string SubjectCompetence { get; set; } = string.Empty;

    public double SubjectAverage { get; set; }

    public double SubjectTotal { get; set; }

    public string Remark { get; set; } = string.Empty;

    public string RemarkCode { get; set; } = string.Empty;

    public bool IsFailingAverage { get; set; }

    public bool HasMarks { get; set; }

    public double TotalMark { get; set; }

    public double? ExamMark1 { get; set; }

    public double? ExamMark2 { get; set; }

    public double? ExamMark3 { get; set; }

    public double? ExamMark4 { get; set; }

    public double? ExamMark5 { get; set; }

    public int CategoryTotalCoef { get; set; }

    public double CategoryTotalMarks { get; set; }

    public double CategoryAverage { get; set; }

    public string CategoryRemark { get; set; } = string.Empty;

    public string CategoryRemarkCode { get; set; } = string.Empty;
}

public class ReportCardSessionSummary
{
    public long SessionId { get; set; }

    public string SessionCode { get; set; } = string.Empty;

    public string SessionName { get; set; } = string.Empty;

    public double Average { get; set; }

    public int Position { get; set; }

    public int OutOf { get; set; }

    public string Remark { get; set; } = string.Empty;

    public int DisplayOrder { get; set; }
}
