/*
 * Manages the examregistration rows that link a class to the exams it sits, each with a grading
 * system and an active flag. Reads either return the raw registrations or resolve them to
 * examinations for a picker list. Writes follow one pattern: generate an Id, run the statement on
 * the "Default" connection, then log the change with ISyncTracker. A failure while logging is
 * ignored, so the saved row is kept and no exception reaches the caller.
 */
using System.Linq;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Implements examregistration data access.
/// </summary>
public class ExamRegistrationRepository : IExamRegistrationRepository
{
    /// <summary>
    /// Shared by every method: data access for SQL, the Id source for inserts, and the change log
    /// written after each write.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public ExamRegistrationRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<ExamRegistration>> GetByClassAsync(long schoolId, long classId)
    {
        // The LEFT JOINs keep registrations whose exam or session row is missing, and their joined
        // sort columns are then null. er.Id breaks ties, so rows with the same term and exam name
        // keep a fixed order.
        const string sql = @"SELECT er.Id, er.SchoolId, er.ClassId, er.ExamId, er.GradingSystem, er.IsActive
                    FROM examregistration er
                    LEFT JOIN examinations e ON e.Id = er.ExamId
                    LEFT JOIN sessions s     ON s.Id = e.SessionId
                    WHERE er.SchoolId = @SchoolId AND er.ClassId = @ClassId
                    ORDER BY s.SessionStart, e.ExamName, er.Id;";
        return await _dataAccess.LoadDataAsync<ExamRegistration, object>(sql, new { SchoolId = schoolId, ClassId = classId }, ConnName);
    }

    public async Task<List<ExamPickerItem>> GetExamPickerItemsAsync(long schoolId, long classId)
    {
        // The INNER JOIN drops registrations that point at a missing exam, and neither IsActive
        // flag is filtered. There is no DISTINCT, so a class registered twice for one exam yields
        // two items.
        const string sql = @"
            SELECT e.Id, e.SchoolId, e.SessionId, e.ExamCode, e.ExamName,
                   e.ExamRatio, e.ExamTotal, e.IsActive
            FROM examregistration er
            INNER JOIN examinations e ON e.Id = er.ExamId
            LEFT JOIN sessions s      ON s.Id = e.SessionId
            WHERE er.SchoolId = @SchoolId AND er.ClassId = @ClassId
            ORDER BY s.SessionStart, e.ExamName;";
        // The rows are loaded as Examination objects rather than registrations, and
        // ExamOrder.Sorted reorders them before projection.
        var rows = ExamOrder.Sorted(await _dataAccess.LoadDataAsync<Examination, object>(sql,
            new { SchoolId = schoolId, ClassId = classId }, ConnName));
        // Each picker item carries only the exam Id, with ExamName as its display text.
        return rows.Select(e => new ExamPickerItem { ExamId = e.Id, DisplayName = e.ExamName }).ToList();
    }

    public async Task<long> InsertExamRegistrationAsync(long schoolId, ExamRegistration reg)
    {
        reg.SchoolId = schoolId;
        // The generator is keyed by table name and school, and the new Id is set on the caller's
        // object before the insert runs.
        reg.Id = await _idGenerator.NextIdAsync("examregistration", schoolId);

        const string sql = @"INSERT INTO examregistration (Id, SchoolId, ClassId, ExamId, GradingSystem, IsActive)
                    VALUES (@Id, @SchoolId, @ClassId, @ExamId, @GradingSystem, @IsActive);";
        await _dataAccess.SaveDataAsync(sql, reg, ConnName);
        try { await _syncTracker.LogChangeAsync("examregistration", "INSERT", schoolId, reg.Id, reg); } catch { }
        return reg.Id;
    }

    public async Task<bool> UpdateExamRegistrationAsync(long schoolId, ExamRegistration reg)
    {
        // Only GradingSystem and IsActive change, so ClassId and ExamId stay as stored. The schoolId
        // argument is set on reg, so the WHERE binds it with reg.Id.
        reg.SchoolId = schoolId;
        const string sql = @"UPDATE examregistration SET GradingSystem = @GradingSystem, IsActive = @IsActive
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, reg, ConnName);
        try { await _syncTracker.LogChangeAsync("examregistration", "UPDATE", schoolId, reg.Id, reg); } catch { }
        // True comes back once the statement runs without throwing, whether or not a row matched.
        return true;
    }

    public async Task<bool> DeleteExamRegistrationAsync(long schoolId, long id)
    {
        const string sql = "DELETE FROM examregistration WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("examregistration", "DELETE", schoolId, id, null); } catch { }
        return true;
    }
}
