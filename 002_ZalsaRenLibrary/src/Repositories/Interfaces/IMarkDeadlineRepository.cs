/*
 * Declares storage for marks-entry closing dates and for extensions, each of which can be tied to
 * an employee, a class, both or neither. The management calls (get, set, clear, grant, withdraw)
 * all take a schoolId. The notice sweep instead reads the due deadlines of every school in one
 * call, then stamps each one with MarkAnnouncedAsync or MarkRemindedAsync. Each stamp carries the
 * closes_at the sweep read, so a deadline moved in between stays unstamped and is picked up again
 * on the next pass. SetDeadlineAsync clears the stamps when the date changes.
 */
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// The CLOSING DATES for marks entry + the teacher-extensions table. Two
    /// concerns live here on purpose: deadline lookups and the notice sweep are
    /// <b>platform-wide</b> (schoolId is a column, never a WHERE), so the watcher
    /// reads every row itself in ONE pass rather than N per-school trips. IMPLEMENTATION CONTRACT.
    /// </summary>
    public interface IMarkDeadlineRepository
    {
        /// <summary>The school-wide deadlines for these exams (an empty list, never
        /// null). school_id is the tenant guard.</summary>
        Task<IReadOnlyList<MarkDeadline>> GetDeadlinesAsync(long schoolId, IReadOnlyList<long> examIds);

        /// <summary>EVERY deadline in the school (the closing-dates management page).
        /// IMPLEMENTATION CONTRACT.</summary>
        Task<IReadOnlyList<MarkDeadline>> GetAllDeadlinesAsync(long schoolId);

        /// <summary>The individual extensions for these exams.</summary>
        Task<IReadOnlyList<MarkDeadlineExtension>> GetExtensionsAsync(long schoolId, IReadOnlyList<long> examIds);

        /// <summary>Set (insert or update) the school-wide deadline for one exam.
        /// Changing <c>closes_at</c> resets the watcher stamps. IMPLEMENTATION CONTRACT.</summary>
        Task SetDeadlineAsync(long schoolId, long examId, DateTime closesAt, string? note, long? setBy);

        /// <summary>Remove the school-wide deadline for one exam. IMPLEMENTATION CONTRACT.</summary>
        Task<bool> ClearDeadlineAsync(long schoolId, long examId);

        /// <summary>Grant one extension. IMPLEMENTATION CONTRACT.</summary>
        Task<long> GrantExtensionAsync(long schoolId, long examId, long? employeeId, long? classId,
            DateTime closesAt, string? reason, long? grantedBy);

        /// <summary>Withdraw an extension. IMPLEMENTATION CONTRACT.</summary>
        Task<bool> WithdrawExtensionAsync(long schoolId, long extensionId);

        /// <summary>The deadlines still owed a notice, in ONE pass over the whole
        /// platform. IMPLEMENTATION CONTRACT.</summary>
        Task<IReadOnlyList<MarkDeadline>> GetDeadlinesNeedingNoticeAsync(CancellationToken ct = default);

        /// <summary>Stamp the announcement as sent — ONLY if <c>closes_at</c> still
        /// equals <paramref name="closesAt"/> (a changed deadline must not
        /// be stamped: the next pass re-notifies it). IMPLEMENTATION CONTRACT.</summary>
        Task MarkAnnouncedAsync(long schoolId, long deadlineId, DateTime closesAt, CancellationToken ct = default);
        /// <summary>
        /// Reminder counterpart of MarkAnnouncedAsync, taking the same closesAt the sweep read.
        /// Example: the sweep reads a deadline closing at 17:00, then an admin moves it to 18:00
        /// before this call. The closesAt passed in no longer matches, which is the case the
        /// guarded announcement stamp refuses to write.
        /// </summary>
        Task MarkRemindedAsync(long schoolId, long deadlineId, DateTime closesAt, CancellationToken ct = default);
    }
}
