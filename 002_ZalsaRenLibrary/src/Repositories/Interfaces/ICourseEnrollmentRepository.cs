/*
 * Declares course enrollment and mark access, where one enrollment ties a student to a class,
 * subject and exam in an academic year. Enrollments are added and removed in batches. Mark entry
 * then loads rows per class and subject, takes snapshots of current marks by enrollment id, and
 * saves only the deltas with an audit trail. Approval reads the pending groups, shows one group
 * for review and approves it as a whole.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for CourseEnrollment data access.
/// </summary>
public interface ICourseEnrollmentRepository
{
    /// <summary>
    /// Detail for one student in one class; the read below covers the whole class.
    /// </summary>
    Task<List<Models.DTOs.CourseEnrollmentDetailDto>> GetEnrolledDetailAsync(long schoolId, long academicYearId, long classId, long studentId);

    Task<List<Models.DTOs.CourseEnrollmentDetailDto>> GetEnrolledDetailByClassAsync(long schoolId, long academicYearId, long classId);

    /// <summary>
    /// Mark-book ledger summaries for every student with at least one
    /// CourseEnrollment in the year, across all classes. Backs the
    /// "course-entered students by class" view.
    /// </summary>
    Task<List<Models.DTOs.EnrolledStudentSummaryDto>> GetEnrolledStudentSummariesAsync(long schoolId, long academicYearId);

    /// <summary>
    /// Returned as a set, so each subject id appears once and lookups are by membership.
    /// </summary>
    Task<HashSet<long>> GetEnrolledSubjectIdsAsync(long schoolId, long academicYearId, long classId, long studentId);

    /// <summary>
    /// An enrollment is checked by year, class, subject, exam and student together.
    /// </summary>
    Task<bool> IsEnrolledAsync(long schoolId, long academicYearId, long classId, long subjectId, long examId, long studentId);

    /// <summary>
    /// progress is optional and defaults to null; when given, it takes int reports during the
    /// batch.
    /// </summary>
    Task<int> BatchInsertAsync(long schoolId, List<Models.CourseEnrollment> rows, IProgress<int> progress = null);

    /// <summary>
    /// Deletes by enrollment id, so callers need the ids, not the keys.
    /// </summary>
    Task<int> BatchDeleteAsync(long schoolId, List<long> enrollmentIds);

    /// <summary>Students + their existing marks for one class/subject across the
    /// requested exams.</summary>
    Task<List<Models.DTOs.MarkEntryStudentRowDto>> GetMarkEntryRowsAsync(
        long schoolId, long academicYearId, long classId, long subjectId, IReadOnlyList<long> examIds);

    /// <summary>Mark-sheet tallies for the review screen.</summary>
    Task<List<Models.DTOs.MarkSheetTallyDto>> GetMarkSheetTalliesAsync(long schoolId, long academicYearId);

    /// <summary>
    /// Exam ids enrolled for one class and subject, as a set without duplicates.
    /// </summary>
    Task<HashSet<long>> GetEnrolledExamIdsAsync(long schoolId, long academicYearId, long classId, long subjectId);

    /// <summary>The current marks of the given enrollments, keyed by enrollment id.</summary>
    Task<IReadOnlyDictionary<long, Models.DTOs.MarkSnapshot>> GetMarkSnapshotsAsync(long schoolId, IReadOnlyCollection<long> enrollmentIds);

    /// <summary>Save mark deltas, recording each change in the marks audit trail.</summary>
    Task<Models.DTOs.MarkSaveOutcome> BatchUpdateMarksAsync(long schoolId, IReadOnlyList<Models.DTOs.MarkUpdateEntry> updates, string source, Services.Academics.MarkWriter writer, System.Threading.CancellationToken ct = default);

    /// <summary>Per-(class, subject, exam) groups that still have at least
    /// one <see cref="Models.MarkStatuses.Pending"/> enrollment, for the
    /// approver's queue. Groups already approved are omitted.</summary>
    Task<List<Models.DTOs.PendingMarkGroupDto>> GetPendingMarkGroupsAsync(
        long schoolId, long academicYearId, long? departmentId = null);

    /// <summary>Every mark in one group, pending or approved, with the
    /// student's name and registration number flattened in so the
    /// approver never has to correlate enrollment ids against a
    /// student lookup.</summary>
    Task<List<Models.DTOs.MarkReviewRowDto>> GetMarkGroupForReviewAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long examId);

    /// <summary>Flips every pending mark in one group to approved and
    /// stamps who did it. Returns how many rows actually changed, so a
    /// group that was approved from another screen in the meantime
    /// reports zero rather than racing.</summary>
    Task<int> ApproveMarkGroupAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long examId,
        long approvedByUserId);
}
