/*
 * The standard exam schedule as the wizard previews and edits it: sessions (terms) with their
 * exams, each marked with the id it already has when the school holds it, and what applying the
 * plan created.
 */
namespace ZalsaRen.Windows.Services.StandardExams;

/// <summary>One term of the plan; ExistingSessionId is set when the school already has it.</summary>
public sealed class StandardExamPlanSession
{
    public string SessionCode { get; init; } = string.Empty;
    public string SessionName { get; init; } = string.Empty;
    public double SessionRatio { get; init; }
    public DateTime SessionStart { get; init; }
    public DateTime SessionEnd { get; init; }
    public long? ExistingSessionId { get; init; }
    public List<StandardExamPlanExam> Exams { get; init; } = [];
}

/// <summary>One exam of a term; ExistingExamId is set when the term already holds it.</summary>
public sealed class StandardExamPlanExam
{
    public string ExamCode { get; init; } = string.Empty;
    public string ExamName { get; init; } = string.Empty;
    public int ExamTotal { get; init; }
    public double ExamRatio { get; init; }
    public long? ExistingExamId { get; init; }
}

/// <summary>What applying a plan created, and the plan's exams the classes are registered to.</summary>
public sealed record StandardExamsResult(int SessionsCreated, int ExamsCreated, IReadOnlyList<long> ExamIds);
