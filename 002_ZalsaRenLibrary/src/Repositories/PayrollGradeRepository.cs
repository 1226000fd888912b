/*
 * Reads and writes a school's pay grades in the payrollgrades table, always filtering or stamping
 * rows by school id. Inserts and edits are saved first and then reported to the sync tracker,
 * whose failures are swallowed so they never undo a saved row. Deactivation and restoration share
 * one path that reads the grade, changes only its IsActive flag, queues the change for sync and,
 * when a history repository was supplied, appends an audit entry before committing a transaction
 * opened on the same connection name.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class PayrollGradeRepository : IPayrollGradeRepository
{
    private readonly IDataAccess _db;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker _sync;
    /// <summary>
    /// Optional; when null, SetActiveAsync still flips the flag and queues the sync but writes no
    /// audit entry.
    /// </summary>
    private readonly IPayrollHistoryRepository? _history;

    private const string ConnName = "Default";
    private const string Cols = @"Id, SchoolId, GradeCode, GradeName, BaseSalary, IsActive";

    public PayrollGradeRepository(
        IDataAccess db,
        IIdGenerator ids,
        ISyncTracker sync,
        IPayrollHistoryRepository? history = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _history = history;
    }

    public async Task<IEnumerable<PayrollGrade>> GetBySchoolAsync(long schoolId)
    {
        const string sql = $"SELECT {Cols} FROM payrollgrades WHERE SchoolId = @SchoolId ORDER BY GradeCode;";
        return await _db.LoadDataAsync<PayrollGrade, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<IEnumerable<PayrollGrade>> GetActiveBySchoolAsync(long schoolId)
    {
        const string sql = $"SELECT {Cols} FROM payrollgrades WHERE SchoolId = @SchoolId AND IsActive = 1 ORDER BY GradeCode;";
        return await _db.LoadDataAsync<PayrollGrade, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<PayrollGrade?> GetByIdAsync(long schoolId, long id)
    {
        const string sql = $"SELECT {Cols} FROM payrollgrades WHERE SchoolId = @SchoolId AND Id = @Id;";
        var rows = await _db.LoadDataAsync<PayrollGrade, object>(sql, new { SchoolId = schoolId, Id = id }, ConnName);
        // Null when no grade has this id within this school, so an id belonging to another school
        // reads as not found.
        return rows.FirstOrDefault();
    }

    public async Task<long> InsertAsync(long schoolId, PayrollGrade grade)
    {
        if (grade == null) throw new ArgumentNullException(nameof(grade));

        // The school argument overrides whatever SchoolId the object carried, and the caller sees
        // the change on its object.
        grade.SchoolId = schoolId;
        // A positive Id from the caller is kept; zero or negative takes the next id from the
        // generator for this school, and the new id is written back onto the grade.
        if (grade.Id <= 0)
            grade.Id = await _ids.NextIdAsync("payrollgrades", schoolId);

        const string sql = @"
            INSERT INTO payrollgrades (Id, SchoolId, GradeCode, GradeName, BaseSalary, IsActive)
            VALUES (@Id, @SchoolId, @GradeCode, @GradeName, @BaseSalary, @IsActive);";
        await _db.SaveDataAsync(sql, grade, ConnName);

        // Runs only after the row is saved, so a sync-log failure leaves the grade stored but not
        // queued.
        try { await _sync.LogChangeAsync("payrollgrades", "INSERT", schoolId, grade.Id, grade); }
        catch { /* non-fatal */ }

        return grade.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, PayrollGrade grade)
    {
        if (grade == null) throw new ArgumentNullException(nameof(grade));

        grade.SchoolId = schoolId;

        const string sql = @"
            UPDATE payrollgrades
            SET GradeCode = @GradeCode, GradeName = @GradeName,
                BaseSalary = @BaseSalary, IsActive = @IsActive
            WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _db.SaveDataAsync(sql, grade, ConnName);

        try { await _sync.LogChangeAsync("payrollgrades", "UPDATE", schoolId, grade.Id, grade); }
        catch { /* non-fatal */ }

        return true;
    }

    /// <summary>
    /// Soft delete: only clears IsActive, so the row stays in the table and RestoreAsync can bring
    /// it back.
    /// </summary>
    public async Task<bool> DeleteAsync(long schoolId, long id, PayrollActor? actor = null)
        => await SetActiveAsync(schoolId, id, false, actor);

    public async Task<bool> RestoreAsync(long schoolId, long id, PayrollActor? actor = null)
        => await SetActiveAsync(schoolId, id, true, actor);

    /// <summary>
    /// Shared by DeleteAsync and RestoreAsync; returns true only when the grade exists and its flag
    /// actually changed.
    /// </summary>
    private async Task<bool> SetActiveAsync(long schoolId, long id, bool active, PayrollActor? actor)
    {
        var tx = _db.BeginTransaction(ConnName);
        try
        {
            var before = await GetByIdAsync(schoolId, id);
            // A missing grade or one already in the wanted state commits an empty transaction and
            // returns false, so deleting twice gives true, then false.
            if (before == null || before.IsActive == active)
            {
                await tx.CommitAsync();
                return false;
            }

            const string sql =
                "UPDATE payrollgrades SET IsActive = @Active WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _db.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Active = active }, ConnName);

            // The sync payload carries just the id and the new flag, not the whole grade.
            try { await _sync.LogChangeAsync("payrollgrades", "UPDATE", schoolId, id, new { Id = id, IsActive = active }); }
            catch { /* non-fatal */ }

            if (_history != null)
            {
                // One entry per toggle with its own fresh BatchId, and Source falls back to
                // "unknown" without an actor; Notes for GradeCode "G1", GradeName "Senior" and a
                // salary printing as 5000 read "G1 Senior (5000)".
                await _history.AppendAsync(schoolId, new[]
                {
                    new PayrollHistoryEntry
                    {
                        // Deactivating records OldValue "True" and NewValue "False"; restoring
                        // records the reverse.
                        EventType  = active ? "GradeRestored" : "GradeDeactivated",
                        Field      = "GradeId",
                        OldValue   = (!active).ToString(),
                        NewValue   = active.ToString(),
                        ChangedBy  = actor?.UserId,
                        Source     = actor?.Source ?? "unknown",
                        BatchId    = Guid.NewGuid().ToString(),
                        ChangedAt  = DateTime.UtcNow,
                        Notes      = $"{before.GradeCode} {before.GradeName}".Trim() + $" ({before.BaseSalary})"
                    }
                });
            }

            // Reached only after the sync log and history append, so an exception from AppendAsync
            // skips the commit and goes straight to disposal.
            await tx.CommitAsync();
            return true;
        }
        finally
        {
            if (tx != null)
                await tx.DisposeAsync();
        }
    }
}
