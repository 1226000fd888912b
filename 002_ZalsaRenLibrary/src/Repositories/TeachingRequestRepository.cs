/*
 * Stores teachers' teaching requests and moves them from Pending to Approved or Rejected in the
 * teachingrequests table. SubmitAsync validates a request and either inserts a new Pending row or,
 * through FindExistingIdAsync, reopens the matching row for the same teacher, class and subject.
 * DecideAsync, WithdrawAsync and AmendAsync only change rows still in Pending, and they return
 * false otherwise. The read methods build one SELECT by joining Columns and then Joins, in that
 * order. After each successful write the change goes to the sync tracker, and a failure there is
 * swallowed, so it never fails or undoes the database change.
 */
using System.Runtime.CompilerServices;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class TeachingRequestRepository : ITeachingRequestRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every data-access call.
    /// </summary>
    private const string ConnName = "Default";

    // The shared READ shape: the standing subject's title / code come back through
    // the same LEFT JOIN, so the review queue shows the subject being asked for
    // without every caller re-writing the query.
    private const string Joins = @"
        FROM teachingrequests tr
        JOIN classes    c  ON c.Id  = tr.ClassId
        JOIN employees  e  ON e.Id  = tr.EmployeeId
        JOIN userschools us ON us.Id = e.UserSchoolId
        JOIN users      u  ON u.Id  = us.UserId
        LEFT JOIN subjects s ON s.Id = tr.SubjectId";

    /// <summary>
    /// TeacherName joins the first and last name with a space and trims the result, so one null
    /// part leaves no stray space and two null parts give an empty string. The column aliases match
    /// the names the mapper fills. Joins uses inner joins for class, employee, school link and
    /// user, so a request whose row in any of those is missing is not returned.
    /// </summary>
    private const string Columns = @"
        SELECT tr.Id, tr.SchoolId, tr.AcademicYearId, tr.EmployeeId, tr.ClassId,
               tr.SubjectId, tr.ProposedTitle, tr.ProposedCode, tr.ProposedCategoryId,
               tr.Coefficient, tr.TotalMark, tr.Status, tr.Note, tr.ReviewNote,
               tr.RequestedAt, tr.ReviewedBy, tr.ReviewedAt,
               tr.SubjectRegistrationId, tr.EnrolledCount,
               TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName,
               c.ClassName  AS ClassName,
               s.SubjectTitle AS SubjectTitle,
               s.SubjectCode  AS SubjectCode";

    public TeachingRequestRepository(IDataAccess dataAccess, IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        // Null dependencies fail here at construction instead of at the first query.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<long> SubmitAsync(TeachingRequest request)
    {
        // Id fields count as unset when zero or negative. They are rejected before any database
        // work is done.
        ArgumentNullException.ThrowIfNull(request);
        if (request.SchoolId <= 0) throw new ArgumentException("SchoolId is required.", nameof(request));
        if (request.AcademicYearId <= 0) throw new ArgumentException("AcademicYearId is required.", nameof(request));
        if (request.EmployeeId <= 0) throw new ArgumentException("EmployeeId is required.", nameof(request));
        if (request.ClassId <= 0) throw new ArgumentException("ClassId is required.", nameof(request));
        // A request must name a subject one way or the other: the standing subject,
        // or a title the registrar will add to the catalogue. Otherwise there is
        // nothing to approve.
        if ((request.SubjectId is null or 0) && string.IsNullOrWhiteSpace(request.ProposedTitle))
            throw new ArgumentException("A request must name an existing subject or propose a new one.",
                nameof(request));

        // A teacher is one assignment, one request: submitting twice for the same
        // class and subject updates the open request rather than accumulating a
        // queue of duplicates to reject by hand.
        var existing = await FindExistingIdAsync(request.SchoolId, request.AcademicYearId,
            request.EmployeeId, request.ClassId, request.SubjectId);
        // On the resubmission path the matched row keeps its EmployeeId, ClassId and SubjectId and
        // takes the new proposal values. It returns to Pending, all review fields are cleared and
        // EnrolledCount goes back to 0. FindExistingIdAsync does not filter on status, so an
        // Approved or Rejected row is reopened the same way.
        if (existing is { } existingId)
        {
            // The same anonymous object is used as the SQL parameters and as the sync payload, so
            // both record one RequestedAt value.
            var updated = new
            {
                Id = existingId,
                request.SchoolId,
                request.ProposedTitle,
                request.ProposedCode,
                request.ProposedCategoryId,
                request.Coefficient,
                request.TotalMark,
                Status = "Pending",
                request.Note,
                ReviewNote = (string?)null,
                RequestedAt = DateTime.UtcNow,
                ReviewedBy = (long?)null,
                ReviewedAt = (DateTime?)null,
                SubjectRegistrationId = (long?)null,
                EnrolledCount = 0
            };
            await _dataAccess.SaveDataAsync(
                "UPDATE teachingrequests SET ProposedTitle = @ProposedTitle, ProposedCode = @ProposedCode, " +
                "ProposedCategoryId = @ProposedCategoryId, Coefficient = @Coefficient, TotalMark = @TotalMark, " +
                "Status = @Status, Note = @Note, ReviewNote = NULL, RequestedAt = @RequestedAt, " +
                "ReviewedBy = NULL, ReviewedAt = NULL, SubjectRegistrationId = NULL, EnrolledCount = 0 " +
                "WHERE Id = @Id AND SchoolId = @SchoolId;", updated, ConnName);

            try { await _syncTracker.LogChangeAsync("teachingrequests", "UPDATE", request.SchoolId, existingId, updated); }
            catch { /* Sync is best effort. */ }

            // On this path only Id is written back to the caller's object. Its Status and
            // RequestedAt stay as the caller set them.
            request.Id = existingId;
            return existingId;
        }

        // For a new row the id comes from the per-school generator. Status and RequestedAt are set
        // on the request itself, so the INSERT and the sync payload both read them from it. Review
        // fields start as NULL and EnrolledCount starts at 0.
        request.Id = await _idGenerator.NextIdAsync("teachingrequests", request.SchoolId);
        request.Status = "Pending";
        request.RequestedAt = DateTime.UtcNow;

        await _dataAccess.SaveDataAsync(
            "INSERT INTO teachingrequests " +
            "(Id, SchoolId, AcademicYearId, EmployeeId, ClassId, " +
            " SubjectId, ProposedTitle, ProposedCode, ProposedCategoryId, " +
            " Coefficient, TotalMark, Status, Note, ReviewNote, " +
            " RequestedAt, ReviewedBy, ReviewedAt, SubjectRegistrationId, EnrolledCount) " +
            "VALUES " +
            "(@Id, @SchoolId, @AcademicYearId, @EmployeeId, @ClassId, " +
            " @SubjectId, @ProposedTitle, @ProposedCode, @ProposedCategoryId, " +
            " @Coefficient, @TotalMark, @Status, @Note, NULL, " +
            " @RequestedAt, NULL, NULL, NULL, 0);",
            request, ConnName);

        // Row(request) limits the sync payload to the stored columns.
        try { await _syncTracker.LogChangeAsync("teachingrequests", "INSERT", request.SchoolId, request.Id, Row(request)); }
        catch { /* Sync is best effort. */ }

        return request.Id;
    }

    public async Task<TeachingRequest?> GetByIdAsync(long schoolId, long id)
    {
        // The id is filtered together with the school, so an id that belongs to another school
        // yields null.
        var sql = Columns + Joins +
                  "\r\n            WHERE tr.SchoolId = @SchoolId AND tr.Id = @Id;";

        var rows = await _dataAccess.LoadDataAsync<TeachingRequest, object>(
            sql, new { Id = id, SchoolId = schoolId }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<IReadOnlyList<TeachingRequest>> GetPendingAsync(long schoolId, long academicYearId)
    {
        // Builds the review queue for one school and year. It holds only Pending rows, with the
        // oldest request first, and ties are broken by teacher name and then by class name.
        var sql = Columns + Joins + @"
            WHERE tr.SchoolId = @SchoolId
              AND tr.AcademicYearId = @AcademicYearId
              AND tr.Status = @Status
            ORDER BY tr.RequestedAt, TeacherName, c.ClassName;";

        var rows = await _dataAccess.LoadDataAsync<TeachingRequest, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, Status = "Pending" },
            ConnName);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<TeachingRequest>> GetForEmployeeAsync(long schoolId,
        long academicYearId, long employeeId)
    {
        // Returns all of one teacher's requests for the year in any status, newest first.
        var sql = Columns + Joins + @"
            WHERE tr.SchoolId = @SchoolId
              AND tr.AcademicYearId = @AcademicYearId
              AND tr.EmployeeId = @EmployeeId
            ORDER BY tr.RequestedAt DESC, c.ClassName;";

        var rows = await _dataAccess.LoadDataAsync<TeachingRequest, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, EmployeeId = employeeId },
            ConnName);
        return rows.ToList();
    }

    public async Task<bool> HasProposalAsync(long schoolId, long academicYearId,
        long employeeId, long classId, string? proposedTitle)
    {
        // A blank or null title cannot be a proposal, so this returns false without running a
        // query.
        if (string.IsNullOrWhiteSpace(proposedTitle)) return false;

        // Any status counts: a title already sitting in the queue for this class is
        // still being decided, and adding a second row for it would only be removed
        // again by the registrar.
        const string sql = @"
            SELECT COUNT(1) FROM teachingrequests
             WHERE SchoolId = @SchoolId
               AND AcademicYearId = @AcademicYearId
               AND EmployeeId = @EmployeeId
               AND ClassId = @ClassId
               AND SubjectId IS NULL
               AND UPPER(TRIM(ProposedTitle)) = @Title;";

        // Both sides are trimmed and upper-cased, so " algebra " matches a stored "Algebra". Only
        // rows without a SubjectId, which are new-subject proposals, are compared.
        var found = await _dataAccess.LoadDataAsync<int, object>(sql,
            new
            {
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                EmployeeId = employeeId,
                ClassId = classId,
                Title = proposedTitle.Trim().ToUpperInvariant()
            }, ConnName);
        return found.FirstOrDefault() > 0;
    }

    public async Task<bool> DecideAsync(long schoolId, long id, string status, long? reviewedBy,
        string? reviewNote, long? subjectRegistrationId = null, int enrolledCount = 0)
    {
        // Only the exact strings Approved and Rejected are accepted. Pending, or either word in a
        // different case, throws.
        if (status is not ("Approved" or "Rejected"))
            throw new ArgumentException($"'{status}' is not a decision.", nameof(status));

        // Built once, so the UPDATE and the sync log record the same ReviewedAt.
        var snapshot = new
        {
            Id = id,
            SchoolId = schoolId,
            Status = status,
            ReviewedBy = reviewedBy,
            ReviewedAt = DateTime.UtcNow,
            ReviewNote = reviewNote,
            SubjectRegistrationId = subjectRegistrationId,
            EnrolledCount = enrolledCount
        };

        // Status='Pending' in the WHERE clause is what makes this race-safe: two
        // registrars deciding the same request cannot both win.
        const string sql = @"
            UPDATE teachingrequests
               SET Status = @Status,
                   ReviewedBy = @ReviewedBy,
                   ReviewedAt = @ReviewedAt,
                   ReviewNote = @ReviewNote,
                   SubjectRegistrationId = @SubjectRegistrationId,
                   EnrolledCount = @EnrolledCount
             WHERE Id = @Id AND SchoolId = @SchoolId AND Status = @Pending;";

        // Pending is bound as a separate parameter because @Status already holds the new decision.
        var changed = await _dataAccess.SaveDataAsync(sql, new
        {
            snapshot.Id,
            snapshot.SchoolId,
            snapshot.Status,
            snapshot.ReviewedBy,
            snapshot.ReviewedAt,
            snapshot.ReviewNote,
            snapshot.SubjectRegistrationId,
            snapshot.EnrolledCount,
            Pending = "Pending"
        }, ConnName);

        // Zero changed rows means the id is unknown for this school or the request is no longer
        // Pending. In that case nothing is logged and the caller gets false.
        if (changed <= 0) return false;

        try
        {
            await _syncTracker.LogChangeAsync("teachingrequests", "UPDATE", schoolId, id, snapshot);
        }
        catch { }
        return true;
    }

    public async Task<bool> WithdrawAsync(long schoolId, long id, long employeeId)
    {
        // Only the teacher who made the request can withdraw it, and only while it is Pending. The
        // row is deleted rather than marked.
        const string sql = @"
            DELETE FROM teachingrequests
             WHERE Id = @Id AND SchoolId = @SchoolId
               AND EmployeeId = @EmployeeId AND Status = @Pending;";

        var deleted = await _dataAccess.SaveDataAsync(sql,
            new { Id = id, SchoolId = schoolId, EmployeeId = employeeId,
                  Pending = "Pending" },
            ConnName);
        // False covers a wrong id, a wrong school, another employee's request, or a request that
        // is already decided.
        if (deleted <= 0) return false;

        try
        {
            // The deletion is logged with only the key fields.
            await _syncTracker.LogChangeAsync("teachingrequests", "DELETE", schoolId, id, new { Id = id, SchoolId = schoolId });
        }
        catch { }
        return true;
    }

    public async Task<bool> AmendAsync(long schoolId, long id, long classId, long? subjectId,
        int coefficient, int? totalMark)
    {
        // Replaces the class, subject, coefficient and total mark of a Pending request, and a null
        // subjectId is written as NULL. The proposal fields, note, status and RequestedAt are left
        // as they are.
        const string sql = @"
            UPDATE teachingrequests
               SET ClassId = @ClassId,
                   SubjectId = @SubjectId,
                   Coefficient = @Coefficient,
                   TotalMark = @TotalMark
             WHERE Id = @Id AND SchoolId = @SchoolId AND Status = @Pending;";

        var changed = await _dataAccess.SaveDataAsync(sql,
            new { Id = id, SchoolId = schoolId, ClassId = classId, SubjectId = subjectId,
                  Coefficient = coefficient, TotalMark = totalMark,
                  Pending = "Pending" },
            ConnName);
        // False when the row is missing, belongs to another school or is no longer Pending.
        if (changed <= 0) return false;

        try
        {
            await _syncTracker.LogChangeAsync("teachingrequests", "UPDATE", schoolId, id,
                new { Id = id, SchoolId = schoolId, ClassId = classId, SubjectId = subjectId,
                      Coefficient = coefficient, TotalMark = totalMark });
        }
        catch { }
        return true;
    }

    /// <summary>
    /// The request another row of the same employee / class / subject already
    /// holds, if any.  A request for a NEW subject (SubjectId = NULL) is never
    /// matched here.
    /// </summary>
    private async Task<long?> FindExistingIdAsync(long schoolId, long academicYearId,
        long employeeId, long classId, long? subjectId)
    {
        // A null or 0 SubjectId means a new-subject proposal. HasProposalAsync checks those by
        // title instead, so no lookup is made here.
        if (subjectId is null or 0) return null;

        const string sql = @"
            SELECT Id FROM teachingrequests
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
               AND EmployeeId = @EmployeeId AND ClassId = @ClassId
               AND SubjectId = @SubjectId
             LIMIT 1;";

        var found = await _dataAccess.LoadDataAsync<long, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, EmployeeId = employeeId,
                  ClassId = classId, SubjectId = subjectId },
            ConnName);
        // Returns null when no row matches. LIMIT 1 picks a single row if several exist.
        return found.Any() ? found.First() : null;
    }

    /// <summary>
    /// Anonymous projection of the persisted columns, used as the payload for the INSERT sync
    /// entry.
    /// </summary>
    private static object Row(TeachingRequest r) => new
    {
        r.Id, r.SchoolId, r.AcademicYearId, r.EmployeeId, r.ClassId, r.SubjectId, r.ProposedTitle,
        r.ProposedCode, r.ProposedCategoryId, r.Coefficient, r.TotalMark, r.Status, r.Note,
        r.ReviewNote, r.RequestedAt, r.ReviewedBy, r.ReviewedAt, r.SubjectRegistrationId, r.EnrolledCount
    };
}
