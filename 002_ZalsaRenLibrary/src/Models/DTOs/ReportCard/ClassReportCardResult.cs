/*
 * The class report-card ranking: the sessions that have approved marks, and one row per registered
 * pupil with each session's average, remark and shared-rank position and the annual figures. Also
 * the approved-mark rows the ranking is computed from, and the session picker's entries.
 */
namespace ZalsaRen.Library.Models.DTOs.ReportCard;

public class ClassReportCardResult
{
    public long ClassId { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public IReadOnlyList<SessionInfo> Sessions { get; set; } = Array.Empty<SessionInfo>();

    public List<StudentReportCardRow> Rows { get; set; } = new();
}

/// <summary>A session that has marks in the class, in start order.</summary>
public sealed record SessionInfo(long SessionId, string SessionName, string SessionCode, bool IsRegular);

public class StudentReportCardRow
{
    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public string ClassCode { get; set; } = string.Empty;

    /// <summary>Keyed by session id.</summary>
    public Dictionary<long, SessionResult> SessionResults { get; set; } = new();

    public double AnnualAverage { get; set; }

    public string AnnualRemark { get; set; } = string.Empty;

    public int AnnualPosition { get; set; }
}

public class SessionResult
{
    public double Average { get; set; }

    public string Remark { get; set; } = string.Empty;

    /// <summary>At least one exam of the session has no mark.</summary>
    public bool HasAbsentMarks { get; set; }

    public int Position { get; set; }
}

/// <summary>One approved mark of a pupil in one subject and exam, with the weights around it.</summary>
public class SubjectSessionScore
{
    public long StudentId { get; set; }

    public long SubjectId { get; set; }

    public long SessionId { get; set; }

    public double SessionRatio { get; set; }

    public bool IsRegular { get; set; }

    public int Coefficient { get; set; }

    public long ExamId { get; set; }

    public double ExamRatio { get; set; }

    public int ExamTotal { get; set; }

    public double TotalMark { get; set; }

    public double? StudentMark { get; set; }
}

/// <summary>An entry of the session picker; the first stands for all sessions, with id 0.</summary>
public sealed record SessionPickerItem(long Id, string DisplayName, bool IsAllSessions);
