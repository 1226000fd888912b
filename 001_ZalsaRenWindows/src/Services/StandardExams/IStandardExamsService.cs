using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.Services.StandardExams;

/// <summary>
/// The Standard Exams Schedule generator: builds the exam timetable plan and
/// inserts the sessions and their per-class tasks in one transaction. The
/// generate window drives it.
/// </summary>
public interface IStandardExamsService
{
    /// <summary>Level description of the school, null when there is none.</summary>
    Task<string?> GetSchoolLevelAsync(long schoolId);

    /// <summary>The school's active classes.</summary>
    Task<IReadOnlyList<Class>> GetActiveClassesAsync(long schoolId);

    /// <summary>Every exam's sessions, for the preview.</summary>
    Task<List<StandardExamPlanSession>> BuildPlanAsync(long schoolId, long academicYearId, DateTime yearStart, DateTime yearEnd);

    /// <summary>
    /// Inserts the sessions (and per-class tasks for the selected classes) in one
    /// transaction.
    /// </summary>
    Task<StandardExamsResult> ApplyAsync(
        long schoolId,
        long academicYearId,
        IReadOnlyList<StandardExamPlanSession> plan,
        IReadOnlyList<long> classIds);
}
