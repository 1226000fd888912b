/*
 * Keeps the sessions that divide a school's academic year, each with a code, ratio, start and end,
 * plus active and regular flags. Reads list one year's sessions in start order, and insert, update
 * and hard delete each follow the database write with a sync log call whose failure does not fail
 * the write.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class SessionRepository : ISessionRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public SessionRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Session>> GetSessionsByYearAsync(long schoolId, long academicYearId)
    {
        // Ordered by SessionStart so sessions come back in calendar order regardless of Id.
        const string sql = @"SELECT Id, SchoolId, AcademicYearId, SessionName, SessionCode, SessionRatio,
                           SessionStart, SessionEnd, IsActive, IsRegular
                    FROM sessions
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                    ORDER BY SessionStart;";
        return await _dataAccess.LoadDataAsync<Session, object>(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    public async Task<long> InsertSessionAsync(long schoolId, Session session)
    {
        session.SchoolId = schoolId;
        // SchoolId and a generated Id are set on the caller's object before the insert, and that
        // object is then logged as the payload.
        session.Id = await _idGenerator.NextIdAsync("sessions", schoolId);
        
        const string sql = @"INSERT INTO sessions (Id, SchoolId, AcademicYearId, SessionName, SessionCode, SessionRatio,
                                          SessionStart, SessionEnd, IsActive, IsRegular)
                    VALUES (@Id, @SchoolId, @AcademicYearId, @SessionName, @SessionCode, @SessionRatio,
                            @SessionStart, @SessionEnd, @IsActive, @IsRegular);";
        await _dataAccess.SaveDataAsync(sql, session, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("sessions", "INSERT", schoolId, session.Id, session);
        }
        catch { }
        
        return session.Id;
    }

    public async Task<bool> UpdateSessionAsync(long schoolId, Session session)
    {
        // Every field except AcademicYearId and SchoolId is rewritten, so the caller must pass the
        // full session, not only the changed fields; true is returned whatever the UPDATE matched.
        session.SchoolId = schoolId;
        const string sql = @"UPDATE sessions SET SessionName = @SessionName, SessionCode = @SessionCode,
                           SessionRatio = @SessionRatio, SessionStart = @SessionStart,
                           SessionEnd = @SessionEnd, IsActive = @IsActive, IsRegular = @IsRegular
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, session, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("sessions", "UPDATE", schoolId, session.Id, session);
        }
        catch { }
        
        return true;
    }

    public async Task<bool> DeleteSessionAsync(long schoolId, long sessionId)
    {
        // Hard delete scoped by SchoolId; an Id from another school, or one already removed,
        // affects no row but is still logged as a DELETE.
        const string sql = @"DELETE FROM sessions WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = sessionId, SchoolId = schoolId }, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("sessions", "DELETE", schoolId, sessionId, null);
        }
        catch { }
        
        return true;
    }
}
