/*
 * Removes the unmarked course enrolments of one school, year and class into a ledger, and can put
 * them back later. PreviewAsync and DropAsync both start from MatchingAsync, which reads the live
 * rows narrowed by Narrow, and both split those rows on whether StudentMark is set. DropAsync
 * writes each unmarked row to enrolmentdrops with a generated id and a sync log entry, then
 * deletes the live rows in one batch and restores subject exemptions. RestoreAsync reads a batch's
 * unrestored ledger rows, skips keys that ExistingKeysAsync finds live, rebuilds the rest through
 * CourseEnrolmentRows.ForSlots and stamps the batch; RecentAsync summarises batches per class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Dapper-backed implementation of <see cref="ICourseEnrolmentDropService"/>.
/// </summary>
/// <remarks>
/// <para>
/// The service reads the matching courseenrollment rows and splits them into rows that
/// already carry a mark (which are kept) and rows without one (which are dropped). Dropped
/// rows are copied into the <c>enrolmentdrops</c> ledger before they are deleted, so a
/// batch can later be restored through <see cref="CourseEnrolmentRows.ForSlots"/>.
/// </para>
/// </remarks>
public sealed class CourseEnrolmentDropService : ICourseEnrolmentDropService
{
    /// <summary>
    /// The five collaborators are set once in the constructor and never reassigned; a null argument
    /// for any of them makes construction throw.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    private readonly ICourseEnrollmentRepository _enrolments;
    private readonly ISubjectExemptionRepository _exemptions;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker _sync;

    /// <summary>
    /// Every IDataAccess call in this class passes this connection name, so all raw SQL here runs
    /// against the same configured database.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>The drop ledger's synced table name.</summary>
    private const string Table = "enrolmentdrops";


    /// <summary>
    /// Initializes a new instance of the <see cref="CourseEnrolmentDropService"/> class.
    /// </summary>
    public CourseEnrolmentDropService(
        IDataAccess dataAccess,
        ICourseEnrollmentRepository enrolments,
        ISubjectExemptionRepository exemptions,
        IIdGenerator ids,
        ISyncTracker sync)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _enrolments = enrolments ?? throw new ArgumentNullException(nameof(enrolments));
        _exemptions = exemptions ?? throw new ArgumentNullException(nameof(exemptions));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }


    /// <inheritdoc />
    public async Task<EnrolmentDropPreview> PreviewAsync(EnrolmentDropRequest request,
        CancellationToken ct = default)
    {
        // Rows are read fresh on every call, so a preview shows the register as it is now and can
        // differ from a later DropAsync if marks are entered in between.
        List<MatchRow> matching = await MatchingAsync(request);
        if (matching.Count == 0) return EnrolmentDropPreview.Nothing;

        // Same rule DropAsync uses: rows with a recorded mark are protected. Only the
        // unmarked rows would go.
        List<MatchRow> marked = matching.Where(r => r.StudentMark.HasValue).ToList();
        // For example, 10 matching rows of which 3 carry a mark give 7 to drop and 3 protected.
        int rowsDropped = matching.Count - marked.Count;
        int rowsProtected = marked.Count;

        // Distinct merges a student's marked exams in one subject into one pair, so marks in two
        // exams of subject 5 yield a single (student, 5) entry.
        List<(long StudentId, long SubjectId)> markedPairs = [];
        markedPairs.AddRange(marked
            .Select(r => (r.StudentId, r.SubjectId))
            .Distinct());

        return new EnrolmentDropPreview(rowsDropped, rowsProtected, [.. markedPairs]);
    }


    /// <inheritdoc />
    /// <remarks>
    /// Each dropped row is first copied into the ledger under a pre-generated id and
    /// sync-tracked; the live rows are then removed in one batch delete. The writes are not
    /// wrapped in a transaction.
    /// </remarks>
    public async Task<EnrolmentDropOutcome> DropAsync(EnrolmentDropRequest request,
        long? droppedBy, CancellationToken ct = default)
    {
        // An empty selection match writes nothing and reports nothing, with no batch id.
        List<MatchRow> matching = await MatchingAsync(request);
        if (matching.Count == 0) return EnrolmentDropOutcome.Nothing;

        List<MatchRow> marked = matching.Where(r => r.StudentMark.HasValue).ToList();
        List<MatchRow> droppable = matching.Where(r => !r.StudentMark.HasValue).ToList();

        // When every match is marked, nothing is written; the empty batch id shows that no batch
        // was created, and the protected count is still reported.
        if (droppable.Count == 0)
            return new EnrolmentDropOutcome(string.Empty, 0, marked.Count);

        // Every ledger row from this call shares one batch id and one timestamp; RecentAsync
        // groups on these values and RestoreAsync selects by them.
        string batchId = Guid.NewGuid().ToString("N");
        DateTime droppedAt = DateTime.UtcNow;

        // Snapshot into the ledger first, so the original rows are recoverable. Each ledger
        // row gets its id generated before the INSERT.
        foreach (MatchRow row in droppable)
        {
            // Cancellation is checked only between ledger inserts. After the loop, the delete and
            // the exemption restores run without further checks.
            ct.ThrowIfCancellationRequested();

            // TotalMark is taken from the live row so that a restore recreates the row at the same
            // total; no mark is copied because only unmarked rows reach this point.
            DropRow dropRow = new()
            {
                Id = await _ids.NextIdAsync(Table, request.SchoolId),
                SchoolId = request.SchoolId,
                BatchId = batchId,
                AcademicYearId = row.AcademicYearId,
                ClassId = row.ClassId,
                SubjectId = row.SubjectId,
                ExamId = row.ExamId,
                StudentId = row.StudentId,
                TotalMark = row.TotalMark,
                DroppedBy = droppedBy,
                DroppedAt = droppedAt
            };

            // RestoredAt is written as NULL so the row counts as unrestored until RestoreAsync
            // stamps its batch.
            await _dataAccess.SaveDataAsync(
                """
                INSERT INTO enrolmentdrops
                    (Id, SchoolId, BatchId, AcademicYearId, ClassId, SubjectId, ExamId,
                     StudentId, TotalMark, DroppedBy, DroppedAt, RestoredAt)
                VALUES
                    (@Id, @SchoolId, @BatchId, @AcademicYearId, @ClassId, @SubjectId, @ExamId,
                     @StudentId, @TotalMark, @DroppedBy, @DroppedAt, NULL);
                """,
                dropRow, ConnName);

            // Tracked after the write succeeds, so a write that errors is never advertised
            // to peers; a failed tracking call propagates and stops the run before the
            // delete below, leaving the rows droppable on the next attempt.
            await _sync.LogChangeAsync(Table, "INSERT", request.SchoolId, dropRow.Id, dropRow);
        }

        // The live rows are deleted by their ids in one batch.
        List<long> idsToDrop = droppable.Select(r => r.Id).ToList();
        // Only the ids of unmarked rows are passed, so marked rows in the same selection stay on
        // the register.
        await _enrolments.BatchDeleteAsync(request.SchoolId, idsToDrop);

        // Restore the subject exemption for each dropped student and subject.
        foreach ((long StudentId, long SubjectId) in droppable.Select(r => (r.StudentId, r.SubjectId)).Distinct())
        {
            // Each distinct (student, subject) pair is sent once, using the request's year and
            // class, since MatchingAsync filtered every row to them. A student dropped from two
            // exams of one subject gets one call.
            await _exemptions.RestoreAsync(request.SchoolId, request.AcademicYearId,
                request.ClassId, SubjectId, StudentId, ct);
        }

        // The batch id returned here is what a caller passes to RestoreAsync; the counts are rows
        // dropped and rows kept for their marks.
        return new EnrolmentDropOutcome(batchId, droppable.Count, marked.Count);
    }


    /// <inheritdoc />
    public async Task<IReadOnlyList<EnrolmentDropBatch>> RecentAsync(long schoolId,
        long academicYearId, int limit = 10, CancellationToken ct = default)
    {
        // MIN is used on DroppedAt, DroppedBy and RestoredAt because DropAsync gives every row of
        // a batch the same drop values and RestoreAsync stamps a whole batch at once. MIN ignores
        // NULL, so RestoredAt is non-null once the batch is stamped. The inner join leaves out
        // batches whose class row is absent.
        string sql =
            """
            SELECT d.BatchId,
                   d.ClassId,
                   c.ClassName,
                   COUNT(*)        AS Rows,
                   MIN(d.DroppedAt) AS DroppedAt,
                   MIN(d.DroppedBy) AS DroppedBy,
                   MIN(d.RestoredAt) AS RestoredAt
              FROM enrolmentdrops d
              JOIN classes c ON c.Id = d.ClassId
             WHERE d.SchoolId = @SchoolId AND d.AcademicYearId = @YearId
             GROUP BY d.BatchId, d.ClassId, c.ClassName
             ORDER BY MIN(d.DroppedAt) DESC
             LIMIT @Limit;
            """;

        // Batches come back newest first; with the default limit of 10, only the ten latest of the
        // year are listed.
        List<BatchRow> rows = await _dataAccess.LoadDataAsync<BatchRow, object>(sql,
            new { SchoolId = schoolId, YearId = academicYearId, Limit = limit }, ConnName);

        List<EnrolmentDropBatch> result = [];
        result.AddRange(rows.Select(r => new EnrolmentDropBatch(r.BatchId, r.ClassId,
            r.ClassName, r.Rows, r.DroppedAt, r.DroppedBy, r.RestoredAt)));

        // The caller receives a new list holding the mapped batches.
        return [.. result];
    }


    /// <inheritdoc />
    /// <remarks>
    /// Restore is idempotent-safe: a row is only re-inserted when no live courseenrollment
    /// row already exists for its (class, subject, exam, student) — so double-clicking
    /// restore, or restoring a batch whose students were re-enrolled by hand, cannot
    /// double-up.
    /// </remarks>
    public async Task<int> RestoreAsync(long schoolId, string batchId, long? restoredBy,
        CancellationToken ct = default)
    {
        // A blank id returns 0 without a query; this includes the empty batch id that DropAsync
        // returns when it dropped nothing.
        if (string.IsNullOrWhiteSpace(batchId)) return 0;

        // Only rows with RestoredAt still NULL load. Once the UPDATE below has stamped the batch,
        // a repeat call finds nothing and returns 0.
        List<DropRow> rows = await _dataAccess.LoadDataAsync<DropRow, object>(
            """
            SELECT Id, SchoolId, BatchId, AcademicYearId, ClassId, SubjectId, ExamId,
                   StudentId, TotalMark, DroppedBy, DroppedAt, RestoredAt
              FROM enrolmentdrops
             WHERE SchoolId = @SchoolId AND BatchId = @BatchId AND RestoredAt IS NULL;
            """,
            new { SchoolId = schoolId, BatchId = batchId }, ConnName);

        // A batch id with no unrestored rows, whether unknown or already restored, returns 0 and
        // stamps nothing.
        if (rows.Count == 0) return 0;

        // Which of these rows are already back on the register? Check the live table in
        // one query rather than one round-trip per row.
        HashSet<(long ClassId, long SubjectId, long ExamId, long StudentId)> present =
            await ExistingKeysAsync(schoolId, rows);

        // For example, with 5 ledger rows whose keys include 2 that are live again, 3 rows are
        // inserted and 3 is returned.
        List<DropRow> toInsert = rows
            .Where(r => !present.Contains((r.ClassId, r.SubjectId, r.ExamId, r.StudentId)))
            .ToList();

        if (toInsert.Count > 0)
        {
            // The ?? operator covers ledger rows stored without a total; ForSlots then also
            // replaces any total that is not positive with DefaultTotal.
            List<CourseEnrollment> enrolments = CourseEnrolmentRows.ForSlots(schoolId,
                [.. toInsert.Select(r => new EnrolmentSlot(r.AcademicYearId, r.ClassId,
                    r.SubjectId, r.ExamId, r.StudentId, r.TotalMark ?? CourseEnrolmentRows.DefaultTotal))]);

            // Ids are pre-generated and stamped onto the entities before the insert.
            foreach (CourseEnrollment enrolment in enrolments)
            {
                // Ids are requested one at a time in slot order under the courseenrollment name.
                // MarkStatus is set here because ForSlots leaves it unset.
                enrolment.Id = await _ids.NextIdAsync("courseenrollment", schoolId);
                enrolment.MarkStatus = "Pending";
            }

            await _enrolments.BatchInsertAsync(schoolId, enrolments);
        }

        // The whole batch is stamped, including rows skipped because their key was already live,
        // so those rows are not offered again.
        await _dataAccess.SaveDataAsync(
            "UPDATE enrolmentdrops SET RestoredAt = @At WHERE SchoolId = @SchoolId AND BatchId = @BatchId;",
            new { At = DateTime.UtcNow, SchoolId = schoolId, BatchId = batchId }, ConnName);

        // The count is the number of rows actually re-inserted, not the number of ledger rows in
        // the batch.
        return toInsert.Count;
    }


    /// <summary>
    /// Reads the live courseenrollment rows that match <paramref name="request"/>, narrowed
    /// by whichever selections are non-empty.
    /// </summary>
    /// <remarks>
    /// Matching is always anchored on the parent year and class; an empty student, subject
    /// or exam selection means "all" <b>within</b> the class. Every scalar id crosses as a
    /// Dapper parameter; the IN lists are built from formatted long values only.
    /// </remarks>
    private async Task<List<MatchRow>> MatchingAsync(EnrolmentDropRequest request)
    {
        // Year and class are always constrained and passed as parameters. The optional IN clauses
        // are appended after them.
        StringBuilder sql = new(
            """
            SELECT ce.Id, ce.AcademicYearId, ce.ClassId, ce.SubjectId, ce.ExamId,
                   ce.StudentId, ce.StudentMark, ce.TotalMark
              FROM courseenrollment ce
             WHERE ce.SchoolId = @SchoolId
               AND ce.AcademicYearId = @YearId
               AND ce.ClassId = @ClassId
            """);

        // For example, StudentIds [4, 4, 9] with empty SubjectIds and ExamIds adds only "AND
        // ce.StudentId IN (4,9)".
        Narrow(sql, "ce.StudentId", request.StudentIds);
        Narrow(sql, "ce.SubjectId", request.SubjectIds);
        Narrow(sql, "ce.ExamId", request.ExamIds);

        // The terminator is appended after all the optional clauses so that it ends the statement.
        sql.Append(';');

        List<MatchRow> rows = await _dataAccess.LoadDataAsync<MatchRow, object>(sql.ToString(),
            new { request.SchoolId, YearId = request.AcademicYearId, ClassId = request.ClassId },
            ConnName);

        return [.. rows];
    }


    /// <summary>
    /// Appends <c>AND column IN (...)</c> for a non-empty id selection; does nothing when
    /// the selection is empty (so the clause means "no constraint on this dimension").
    /// </summary>
    private static void Narrow(StringBuilder sql, string column, IReadOnlyCollection<long>? ids)
    {
        // A null selection and an empty one both leave the dimension unconstrained.
        if (ids is null || ids.Count == 0) return;

        // De-duplicate so a doubled id in a checklist is not emitted twice into an IN list.
        // The ids are long, so formatting them onto the fixed SQL string is injection-safe;
        // everything else stays a named Dapper parameter.
        string list = string.Join(",",
            ids.Distinct().Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        // The newline and indentation line the appended clause up with the fixed query text.
        sql.Append($"\n               AND {column} IN ({list})");
    }


    /// <summary>
    /// The (class, subject, exam, student) keys of the rows in <paramref name="rows"/> that
    /// already have a live courseenrollment row, for the restore idempotency check.
    /// </summary>
    private async Task<HashSet<(long ClassId, long SubjectId, long ExamId, long StudentId)>>
        ExistingKeysAsync(long schoolId, List<DropRow> rows)
    {
        // One query over the batch's classes rather than a round-trip per dropped row.
        string classIds = string.Join(",", rows.Select(r => r.ClassId).Distinct());

        // RestoreAsync returns early on an empty batch, so the classIds list is never empty here.
        // The query takes whole classes rather than exact keys, so the set can hold keys outside
        // the batch, but callers only test it for membership.
        List<KeyRow> existing = await _dataAccess.LoadDataAsync<KeyRow, object>(
            $"""
            SELECT ClassId, SubjectId, ExamId, StudentId
              FROM courseenrollment
             WHERE SchoolId = @SchoolId AND ClassId IN ({classIds});
            """,
            new { SchoolId = schoolId }, ConnName);

        // The HashSet collapses duplicate live rows for the same key into one entry.
        HashSet<(long ClassId, long SubjectId, long ExamId, long StudentId)> result = [];

        foreach ((long ClassId, long SubjectId, long ExamId, long StudentId) key in existing.Select(
            p => (p.ClassId, p.SubjectId, p.ExamId, p.StudentId)))
        {
            result.Add(key);
        }

        return result;
    }


    /// <summary>An internal projection of a matching courseenrollment row.</summary>
    private sealed class MatchRow
    {
        /// <summary>
        /// The live row's id, which DropAsync passes to the batch delete. Dapper fills these
        /// properties by column name from MatchingAsync's SELECT.
        /// </summary>
        public long Id { get; set; }

        public long AcademicYearId { get; set; }

        public long ClassId { get; set; }

        public long SubjectId { get; set; }

        public long ExamId { get; set; }

        public long StudentId { get; set; }

        /// <summary>The mark, when taken; non-null protects the row from dropping.</summary>
        public double? StudentMark { get; set; }

        /// <summary>
        /// Copied unchanged into the ledger row's TotalMark.
        /// </summary>
        public double TotalMark { get; set; }
    }


    /// <summary>A projection of an enrolmentdrops ledger row.</summary>
    public sealed class DropRow
    {
        /// <summary>
        /// A new id generated for the enrolmentdrops table; the dropped live row's id is not kept.
        /// </summary>
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>
        /// Shared by all rows of one DropAsync call, and the key RestoreAsync selects by.
        /// </summary>
        public string BatchId { get; set; } = string.Empty;

        public long AcademicYearId { get; set; }

        public long ClassId { get; set; }

        public long SubjectId { get; set; }

        public long ExamId { get; set; }

        public long StudentId { get; set; }

        /// <summary>
        /// RestoreAsync substitutes DefaultTotal when this is null.
        /// </summary>
        public double? TotalMark { get; set; }

        public long? DroppedBy { get; set; }

        public DateTime DroppedAt { get; set; }

        /// <summary>
        /// NULL until RestoreAsync stamps the batch; only NULL rows are restorable.
        /// </summary>
        public DateTime? RestoredAt { get; set; }
    }


    /// <summary>An internal projection of the recent-activity query's aggregate row.</summary>
    private sealed class BatchRow
    {
        /// <summary>
        /// Property names match the aliases in RecentAsync's query so that Dapper can map them.
        /// </summary>
        public string BatchId { get; set; } = string.Empty;

        public long ClassId { get; set; }

        public string ClassName { get; set; } = string.Empty;

        /// <summary>
        /// The COUNT(*) of ledger rows in the batch for this class.
        /// </summary>
        public int Rows { get; set; }

        public DateTime DroppedAt { get; set; }

        public long? DroppedBy { get; set; }

        /// <summary>
        /// MIN over the batch, so this is null while the batch is unrestored.
        /// </summary>
        public DateTime? RestoredAt { get; set; }
    }


    /// <summary>An internal (class, subject, exam, student) key projection.</summary>
    private sealed class KeyRow
    {
        /// <summary>
        /// Filled from ExistingKeysAsync's SELECT and turned into the tuple keys for the membership
        /// test.
        /// </summary>
        public long ClassId { get; set; }

        public long SubjectId { get; set; }

        public long ExamId { get; set; }

        public long StudentId { get; set; }
    }
}
