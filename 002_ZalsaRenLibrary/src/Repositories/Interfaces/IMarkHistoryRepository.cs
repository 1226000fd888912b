/*
 * Declares read-only queries over the marks audit trail. Each takes schoolId and returns
 * MarkHistoryRowDto rows, selected by enrollment, by student and year, by class-subject-exam
 * group, by change batch, or by time window.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Read side of the marks audit: every value an <c>exam_marks</c> row has
    /// ever held.
    /// </summary>
    public interface IMarkHistoryRepository
    {
        /// <summary>
        /// Narrowest lookup: the recorded history of a single enrollment.
        /// </summary>
        Task<List<MarkHistoryRowDto>> GetForEnrollmentAsync(long schoolId, long enrollmentId);

        /// <summary>Everything for one student×year.</summary>
        Task<List<MarkHistoryRowDto>> GetForStudentAsync(long schoolId, long academicYearId, long studentId);

        /// <summary>
        /// Group view: every history row for one class, subject and exam within an academic year.
        /// All five keys are required.
        /// </summary>
        Task<List<MarkHistoryRowDto>> GetForGroupAsync(long schoolId, long academicYearId, long classId, long subjectId, long examId);

        /// <summary>Every touch in one change batch.</summary>
        Task<List<MarkHistoryRowDto>> GetBatchAsync(long schoolId, string batchId);

        /// <summary>Touches since a moment (the recent-edits page).</summary>
        Task<List<MarkHistoryRowDto>> GetRecentAsync(long schoolId, DateTime since, int limit = 200);

        /// <summary>The loss screen: only changes that cleared a filled mark.</summary>
        Task<List<MarkHistoryRowDto>> GetLossesAsync(long schoolId, DateTime since, int limit = 200);
    }
}
