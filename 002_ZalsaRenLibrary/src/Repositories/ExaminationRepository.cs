/*
 * Reads and writes rows of the examinations table for one school at a time, and every statement is
 * filtered by SchoolId. Both list methods run SQL that already orders the rows, then pass the
 * result through ExamOrder.Sorted, so the caller gets whatever order that method produces. Each
 * insert, update and delete runs its statement through IDataAccess first and only then records the
 * change with ISyncTracker. A failure while recording is swallowed, so the row change stands and
 * the method still returns normally. New rows get their Id from IIdGenerator, not from the
 * database.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Implements exam data access.
/// </summary>
public class ExaminationRepository : IExaminationRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every IDataAccess call in this class.
    /// </summary>
    private const string ConnName = "Default";

    public ExaminationRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        // Each dependency is required, so a null one fails construction at once rather than at
        // first use.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Examination>> GetExaminationsBySessionAsync(long schoolId, long sessionId)
    {
        // Inactive exams are returned as well, unlike the by-year query.
        const string sql = @"SELECT Id, SchoolId, SessionId, ExamCode, ExamName, ExamRatio, ExamTotal, IsActive
                    FROM examinations
                    WHERE SchoolId = @SchoolId AND SessionId = @SessionId
                    ORDER BY ExamName;";
        return ExamOrder.Sorted(await _dataAccess.LoadDataAsync<Examination, object>(sql,
            new { SchoolId = schoolId, SessionId = sessionId }, ConnName));
    }

    /// <summary>
    /// All active exams across every term of a school year. Examinations are term-scoped
    /// (they carry a SessionId), so they are collected through the owning session's
    /// academic year.
    /// </summary>
    public async Task<List<Examination>> GetExaminationsByYearAsync(long schoolId, long academicYearId)
    {
        // The inner join drops any exam whose SessionId matches no session row, and only active
        // exams are kept.
        const string sql = @"SELECT e.Id, e.SchoolId, e.SessionId, e.ExamCode, e.ExamName, e.ExamRatio, e.ExamTotal, e.IsActive
                    FROM examinations e
                    INNER JOIN sessions s ON s.Id = e.SessionId
                    WHERE e.SchoolId = @SchoolId AND s.AcademicYearId = @AcademicYearId AND e.IsActive = 1
                    ORDER BY s.SessionStart, e.ExamName;";
        return ExamOrder.Sorted(await _dataAccess.LoadDataAsync<Examination, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName));
    }

    public async Task<long> InsertExaminationAsync(long schoolId, Examination exam)
    {
        exam.SchoolId = schoolId;
        // The Id is drawn from the generator and written onto the caller's object before the
        // insert. The same object therefore reaches the sync log, and the caller sees the new Id.
        exam.Id = await _idGenerator.NextIdAsync("examinations", schoolId);

        const string sql = @"INSERT INTO examinations (Id, SchoolId, SessionId, ExamCode, ExamName, ExamRatio, ExamTotal, IsActive)
                    VALUES (@Id, @SchoolId, @SessionId, @ExamCode, @ExamName, @ExamRatio, @ExamTotal, @IsActive);";
        await _dataAccess.SaveDataAsync(sql, exam, ConnName);
        try { await _syncTracker.LogChangeAsync("examinations", "INSERT", schoolId, exam.Id, exam); } catch { }
        return exam.Id;
    }

    public async Task<bool> UpdateExaminationAsync(long schoolId, Examination exam)
    {
        // Parameters are bound from exam itself, after the schoolId argument is set on it, so the
        // WHERE and the change log use the same school. SessionId is not in the SET list, so an
        // exam keeps its term here.
        exam.SchoolId = schoolId;
        const string sql = @"UPDATE examinations SET ExamCode = @ExamCode, ExamName = @ExamName, ExamRatio = @ExamRatio,
                           ExamTotal = @ExamTotal, IsActive = @IsActive
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, exam, ConnName);
        try { await _syncTracker.LogChangeAsync("examinations", "UPDATE", schoolId, exam.Id, exam); } catch { }
        // True comes back once the statement runs without throwing, whether or not a row matched.
        return true;
    }

    public async Task<bool> DeleteExaminationAsync(long schoolId, long examId)
    {
        // Does not cascade to related marks.
        const string sql = "DELETE FROM examinations WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = examId, SchoolId = schoolId }, ConnName);
        // The delete is logged with a null payload, so only the Id is recorded.
        try { await _syncTracker.LogChangeAsync("examinations", "DELETE", schoolId, examId, null); } catch { }
        return true;
    }
}
