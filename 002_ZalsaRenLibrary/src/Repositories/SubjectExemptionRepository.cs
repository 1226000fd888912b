/*
 * Records which students are exempt from a subject in one class and academic year, one row per
 * school, year, class, subject and student. Reads go through the nested Row type and are converted
 * to SubjectExemption by ToModel. ExemptAsync and RestoreAsync look the row up with FindAsync
 * first, so exempting twice or restoring a non-exempt student changes nothing. SetForSubjectAsync
 * reconciles a whole subject by calling them for each difference. Sync logging here is not caught,
 * so a logging failure reaches the caller after the database change.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Academics;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

public class SubjectExemptionRepository : ISubjectExemptionRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    private const string Table = "subjectexemptions";
    /// <summary>
    /// Shared column list for every SELECT; the names match Row's properties so Dapper maps them by
    /// name.
    /// </summary>
    private const string Columns =
        "Id, SchoolId, AcademicYearId, ClassId, SubjectId, StudentId, " +
        "Reason, SetBy, SetAt";

    /// <summary>
    /// Flat row shape that Dapper fills from the table. ToModel turns it into the SubjectExemption
    /// returned by the public reads, while inserts and sync payloads use Row directly.
    /// </summary>
    public sealed class Row
    {
        public long Id { get; set; }
        public long SchoolId { get; set; }
        public long AcademicYearId { get; set; }
        public long ClassId { get; set; }
        public long SubjectId { get; set; }
        public long StudentId { get; set; }
        public string? Reason { get; set; }
        public long? SetBy { get; set; }
        public DateTime? SetAt { get; set; }
    }

    public SubjectExemptionRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IReadOnlyList<SubjectExemption>> GetForSubjectAsync(
        long schoolId, long academicYearId, long classId, long subjectId, CancellationToken ct = default)
    {
        var sql = $@"
            SELECT {Columns} FROM subjectexemptions
             WHERE SchoolId = @SchoolId AND AcademicYearId = @YearId
               AND ClassId = @ClassId AND SubjectId = @SubjectId;";
        var rows = await _dataAccess.LoadDataAsync<Row, dynamic>(
            sql, new
            {
                SchoolId = schoolId,
                YearId = academicYearId,
                ClassId = classId,
                SubjectId = subjectId
            }, ConnName);
        var list = new List<SubjectExemption>();
        list.AddRange(rows.Select(ToModel));
        return list;
    }

    public async Task<IReadOnlyList<SubjectExemption>> GetForClassAsync(
        long schoolId, long academicYearId, long classId, CancellationToken ct = default)
    {
        var sql = $@"
            SELECT {Columns} FROM subjectexemptions
             WHERE SchoolId = @SchoolId AND AcademicYearId = @YearId AND ClassId = @ClassId;";
        var rows = await _dataAccess.LoadDataAsync<Row, dynamic>(
            sql, new { SchoolId = schoolId, YearId = academicYearId, ClassId = classId }, ConnName);
        var list = new List<SubjectExemption>();
        list.AddRange(rows.Select(ToModel));
        return list;
    }

    public async Task<long> ExemptAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long studentId,
        string? reason, long? setBy, CancellationToken ct = default)
    {
        // A second ExemptAsync for the same student is a no-op rather than a
        // duplicate row, so return whatever row is already there.
        var existing = await FindAsync(schoolId, academicYearId, classId, subjectId, studentId);
        if (existing is not null)
        {
            return existing.Id;
        }

        // SetAt is stamped in UTC on insert. Reason and SetBy may be null, and SetForSubjectAsync
        // passes no reason.
        var row = new Row
        {
            Id = await _idGenerator.NextIdAsync(Table, schoolId),
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            ClassId = classId,
            SubjectId = subjectId,
            StudentId = studentId,
            Reason = reason,
            SetBy = setBy,
            SetAt = DateTime.UtcNow
        };
        var sql = @"
            INSERT INTO subjectexemptions (Id, SchoolId, AcademicYearId, ClassId, SubjectId, StudentId, Reason, SetBy, SetAt)
            VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @SubjectId, @StudentId,
                    @Reason, @SetBy, @SetAt);";
        await _dataAccess.SaveDataAsync(sql, row, ConnName);
        await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, row.Id, row);
        return row.Id;
    }

    public async Task<bool> RestoreAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long studentId,
        CancellationToken ct = default)
    {
        var existing = await FindAsync(schoolId, academicYearId, classId, subjectId, studentId);
        if (existing is null)
        {
            return false;
        }

        // Deletes by the found Id, and the row read beforehand becomes the sync payload, so the
        // log records what was removed.
        var sql = $"DELETE FROM subjectexemptions WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = existing.Id, SchoolId = schoolId }, ConnName);
        await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, existing.Id, existing);
        return true;
    }

    public async Task<int> SetForSubjectAsync(
        long schoolId, long academicYearId, long classId, long subjectId,
        IReadOnlyCollection<long> exemptStudentIds, long? setBy, CancellationToken ct = default)
    {
        // A null list is read as empty, so every current exemption for the subject is restored.
        var wanted = (exemptStudentIds ?? Array.Empty<long>()).Distinct().ToHashSet();
        var existing = await GetForSubjectAsync(schoolId, academicYearId, classId, subjectId, ct);
        // Keyed by StudentId, which assumes at most one row per student; two rows for the same
        // student make ToDictionary throw.
        var have = existing.ToDictionary(e => e.StudentId);
        var changed = 0;

        // Example: with students 1 and 2 exempt and wanted {2, 3}, student 3 is exempted here and
        // student 1 restored below, so 2 is returned. Student 2 is left untouched and keeps its
        // original Reason and SetAt.
        foreach (var id in wanted.Where(id => !have.ContainsKey(id)))
        {
            // ExemptAsync repeats the lookup, so a row added since the read above is returned
            // rather than duplicated, yet it still counts as a change.
            await ExemptAsync(schoolId, academicYearId, classId, subjectId, id, null, setBy, ct);
            changed++;
        }

        foreach (var id in have.Keys.Where(id => !wanted.Contains(id)))
        {
            await RestoreAsync(schoolId, academicYearId, classId, subjectId, id, ct);
            changed++;
        }

        // The count is of attempted changes, not confirmed rows, since RestoreAsync's false result
        // is not checked.
        return changed;
    }

    private async Task<Row?> FindAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long studentId)
    {
        // LIMIT 1 returns a single match even if duplicates exist, and FirstOrDefault yields null
        // when there is none.
        var sql = $@"
            SELECT {Columns} FROM subjectexemptions
             WHERE SchoolId = @SchoolId AND AcademicYearId = @YearId AND ClassId = @ClassId
               AND SubjectId = @SubjectId AND StudentId = @StudentId
             LIMIT 1;";
        var rows = await _dataAccess.LoadDataAsync<Row, dynamic>(
            sql, new
            {
                SchoolId = schoolId,
                YearId = academicYearId,
                ClassId = classId,
                SubjectId = subjectId,
                StudentId = studentId
            }, ConnName);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Conversion is positional, so the argument order must follow SubjectExemption's constructor;
    /// reordering either side swaps same-typed ids without any compile error.
    /// </summary>
    private static SubjectExemption ToModel(Row r) => new(
        r.Id,
        r.SchoolId,
        r.AcademicYearId,
        r.ClassId,
        r.SubjectId,
        r.StudentId,
        r.Reason,
        r.SetBy,
        r.SetAt);
}
