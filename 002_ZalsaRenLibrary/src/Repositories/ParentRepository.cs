/*
 * Reads and writes the rows that link a user account to a student as that student's parent, always
 * scoped by school. Reads go straight through the data-access layer. Writes take a new key from
 * the id generator, run the SQL, then record the change with the sync tracker. The sync call comes
 * only after the write succeeds, so a failed write leaves no sync entry, and a failed sync call
 * never undoes the write.
 */
using System.Threading.Tasks;
using System;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository for the parents table (parent-to-student links).
/// </summary>
public class ParentRepository : IParentRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Named connection used by every query; the constructor rejects a null for any of the three
    /// collaborators.
    /// </summary>
    private const string ConnName = "Default";

    public ParentRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess   = dataAccess   ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator  = idGenerator  ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker  = syncTracker  ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<StudentParentDto>> GetParentsForStudentAsync(long schoolId, long studentId)
    {
        // The inner join drops any link whose UserId has no users row, Id is aliased to ParentId
        // for the DTO, and rows come back sorted by first name, then last name.
        const string sql = @"
            SELECT
                p.Id         AS ParentId,
                p.SchoolId,
                p.StudentId,
                p.UserId,
                p.ParentType,
                p.IsApproved,
                u.UserName,
                u.FirstName,
                u.LastName,
                u.Email,
                u.Telephone,
                u.ImageUrl
            FROM parents p
            INNER JOIN users u ON p.UserId = u.Id
            WHERE p.SchoolId  = @SchoolId
              AND p.StudentId = @StudentId
            ORDER BY u.FirstName, u.LastName;";

        return await _dataAccess.LoadDataAsync<StudentParentDto, object>(
            sql, new { SchoolId = schoolId, StudentId = studentId }, ConnName);
    }

    public async Task<int> GetParentCountForStudentAsync(long schoolId, long studentId)
    {
        const string sql = "SELECT COUNT(1) FROM parents WHERE SchoolId = @SchoolId AND StudentId = @StudentId;";
        var result = await _dataAccess.LoadDataAsync<int, object>(
            sql, new { SchoolId = schoolId, StudentId = studentId }, ConnName);
        // COUNT yields a single row, so FirstOrDefault falls back to 0 only if nothing comes back
        // at all.
        return result.FirstOrDefault();
    }

    public async Task<bool> ParentLinkExistsAsync(long schoolId, long studentId, long userId)
    {
        const string sql = @"SELECT COUNT(1) FROM parents
              WHERE SchoolId = @SchoolId AND StudentId = @StudentId AND UserId = @UserId;";

        var result = await _dataAccess.LoadDataAsync<int, object>(
            sql, new { SchoolId = schoolId, StudentId = studentId, UserId = userId }, ConnName);
        // Any count above zero means this user is already linked to this student in this school;
        // for example, a count of 1 returns true.
        return result.FirstOrDefault() > 0;
    }

    public async Task<long> InsertParentAsync(long schoolId, Parent parent)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        // Both SchoolId and Id on the caller's object are overwritten before the insert, so a
        // caller-set Id is ignored and the caller sees the generated key afterwards.
        parent.SchoolId = schoolId;
        parent.Id       = await _idGenerator.NextIdAsync("parents", schoolId);

        const string sql = @"
            INSERT INTO parents (Id, SchoolId, StudentId, UserId, ParentType, IsApproved)
            VALUES (@Id, @SchoolId, @StudentId, @UserId, @ParentType, @IsApproved);";

        await _dataAccess.SaveDataAsync(sql, parent, ConnName);

        try { await _syncTracker.LogChangeAsync("parents", "INSERT", schoolId, parent.Id, parent); }
        catch { /* non-critical */ }

        return parent.Id;
    }

    public async Task DeleteParentAsync(long schoolId, long parentId)
    {
        // Matching on SchoolId as well as Id means an id from another school deletes nothing, yet
        // the sync entry below is still logged.
        const string sql = "DELETE FROM parents WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = parentId, SchoolId = schoolId }, ConnName);

        // Delete entries carry only the key, with no row payload.
        try { await _syncTracker.LogChangeAsync("parents", "DELETE", schoolId, parentId); }
        catch { /* non-critical */ }
    }
}
