/*
 * Stores and reads class-to-subject registration rows, always filtered by the school id passed to
 * each method. The detail reads join subject, class, option and category data. The single insert
 * refuses a (ClassId, SubjectId) pair that is already present, takes a new id from the generator
 * and then saves the row. The batch insert reads the existing pairs for each class, drops repeats,
 * assigns ids and writes every row in one transaction. Each write then reports to the sync tracker
 * and ignores any error from it. The insert methods set SchoolId and Id on the caller's objects.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;


// Every method takes schoolId as a real parameter. No static context.
public class SubjectRegistrationRepository : ISubjectRegistrationRepository
{

    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every data access call in this class.
    /// </summary>
    private const string ConnName = "Default";

    public SubjectRegistrationRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// The inner joins leave out any registration whose subject, class or option row is missing.
    /// Category is a left join, so a registration without a category still appears with
    /// CategoryName set to an empty string by COALESCE. Rows are sorted by class name, then
    /// category order, then subject title.
    /// </summary>
    public async Task<List<SubjectRegistrationDetailDto>> GetAllDetailAsync(long schoolId)
    {
        const string sql = @"
            SELECT sr.Id, sr.ClassId,
                   c.ClassName,
                   sr.SubjectId,
                   s.SubjectTitle, s.SubjectCode, s.GceCode,
                   sr.CategoryId,
                   COALESCE(sc.CategoryName, '') AS CategoryName,
                   s.OptionId, o.OptionCode,
                   sr.Coefficient, sr.TotalMark, sr.IsActive
            FROM subjectregistration sr
            INNER JOIN subjects   s  ON s.Id  = sr.SubjectId
            INNER JOIN classes    c  ON c.Id  = sr.ClassId
            INNER JOIN options    o  ON o.Id  = s.OptionId
            LEFT  JOIN subjectcategories sc ON sc.Id = sr.CategoryId
            WHERE sr.SchoolId = @SchoolId
            ORDER BY c.ClassName, sc.CategoryOrder, s.SubjectTitle;";

        var rows = await _dataAccess.LoadDataAsync<SubjectRegistrationDetailDto, dynamic>(
            sql,
            new { SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        return rows.ToList();
    }

    /// <summary>
    /// Runs the same query as GetAllDetailAsync for a single class, so the sort starts at category
    /// order.
    /// </summary>
    public async Task<List<SubjectRegistrationDetailDto>> GetByClassDetailAsync(long schoolId, long classId)
    {
        const string sql = @"
            SELECT sr.Id, sr.ClassId,
                   c.ClassName,
                   sr.SubjectId,
                   s.SubjectTitle, s.SubjectCode, s.GceCode,
                   sr.CategoryId,
                   COALESCE(sc.CategoryName, '') AS CategoryName,
                   s.OptionId, o.OptionCode,
                   sr.Coefficient, sr.TotalMark, sr.IsActive
            FROM subjectregistration sr
            INNER JOIN subjects   s  ON s.Id  = sr.SubjectId
            INNER JOIN classes    c  ON c.Id  = sr.ClassId
            INNER JOIN options    o  ON o.Id  = s.OptionId
            LEFT  JOIN subjectcategories sc ON sc.Id = sr.CategoryId
            WHERE sr.SchoolId = @SchoolId AND sr.ClassId = @ClassId
            ORDER BY sc.CategoryOrder, s.SubjectTitle;";

        var rows = await _dataAccess.LoadDataAsync<SubjectRegistrationDetailDto, dynamic>(
            sql,
            new { SchoolId = schoolId, ClassId = classId },
            ConnName,
            isStoredProcedure: false);

        return rows.ToList();
    }

    /// <summary>
    /// Returns null when no row has this id within this school.
    /// </summary>
    public async Task<SubjectRegistration?> GetByIdAsync(long schoolId, long id)
    {
        const string sql = @"SELECT Id, SchoolId, ClassId, SubjectId,
                           CategoryId, Coefficient, TotalMark, IsActive
                    FROM subjectregistration
                    WHERE Id = @Id AND SchoolId = @SchoolId;";

        var rows = await _dataAccess.LoadDataAsync<SubjectRegistration, dynamic>(
            sql,
            new { Id = id, SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Returns only subject ids; BatchInsertAsync uses the set to skip subjects the class already
    /// has.
    /// </summary>
    public async Task<HashSet<long>> GetRegisteredSubjectIdsByClassAsync(long schoolId, long classId)
    {
        const string sql = @"SELECT SubjectId FROM subjectregistration
                    WHERE SchoolId = @SchoolId AND ClassId = @ClassId;";

        var rows = await _dataAccess.LoadDataAsync<long, dynamic>(
            sql,
            new { SchoolId = schoolId, ClassId = classId },
            ConnName,
            isStoredProcedure: false);

        return new HashSet<long>(rows);
    }

    /// <summary>
    /// Changes the caller's reg: SchoolId is overwritten with schoolId and Id gets a generated
    /// value.
    /// </summary>
    public async Task<long> InsertAsync(long schoolId, SubjectRegistration reg)
    {
        if (reg is null)
            throw new ArgumentNullException(nameof(reg));

        // Business rule: a subject may not be registered twice for the same class
        if (await ExistsAsync(schoolId, reg.ClassId, reg.SubjectId))
            throw new InvalidOperationException("Subject is already registered for this class.");

        reg.SchoolId = schoolId;
        // The id is drawn only after the duplicate check passes, so a rejected registration never
        // calls the generator.
        reg.Id = await _idGenerator.NextIdAsync("subjectregistration", schoolId);

        const string sql = @"INSERT INTO subjectregistration
                        (Id, SchoolId, ClassId, SubjectId,
                         CategoryId, Coefficient, TotalMark, IsActive)
                    VALUES
                        (@Id, @SchoolId, @ClassId, @SubjectId,
                         @CategoryId, @Coefficient, @TotalMark, @IsActive);";

        await _dataAccess.SaveDataAsync(sql, reg, ConnName, isStoredProcedure: false);

        // Enqueue for sync (non-blocking; sync failure must not fail the transaction)
        try { await _syncTracker.LogChangeAsync("subjectregistration", "INSERT", schoolId, reg.Id, reg); } catch { }

        // The id is returned even when sync logging failed, because that call's exception is
        // ignored.
        return reg.Id;
    }

    public async Task<List<SubjectRegistration>> BatchInsertAsync(
        long schoolId,
        IReadOnlyList<SubjectRegistration> registrations)
    {
        // Returns an empty list for null or empty input without touching the database.
        if (registrations is null || registrations.Count == 0)
            return [];

        // Snapshot existing (ClassId, SubjectId) pairs per class to skip ones already registered.
        // Anything already registered for a given class is silently skipped per the user's flow.
        var existing = new Dictionary<long, HashSet<long>>();
        // Runs one query per distinct class in the batch. Every ClassId in the input therefore has
        // a key in existing, so the lookup in the loop below cannot miss.
        foreach (long classId in registrations.Select(r => r.ClassId).Distinct())
            existing[classId] = await GetRegisteredSubjectIdsByClassAsync(schoolId, classId);

        // Pre-assign IDs before opening the transaction.
        // Track seen (ClassId, SubjectId) pairs to dedupe duplicates within the same batch.
        var seen = new HashSet<(long ClassId, long SubjectId)>();
        var toInsert = new List<SubjectRegistration>(registrations.Count);
        foreach (SubjectRegistration reg in registrations)
        {
            // Skips a subject the class already had before this call.
            if (existing[reg.ClassId].Contains(reg.SubjectId)) continue;
            // HashSet.Add returns false for a pair already seen, so the first occurrence is kept.
            // Example: the input (1,10), (1,10), (1,11), where class 1 already has subject 11,
            // inserts only the first (1,10).
            if (!seen.Add((reg.ClassId, reg.SubjectId))) continue;

            reg.SchoolId = schoolId;
            // Ids are taken one by one, before the connection opens, so the generator calls run
            // outside the transaction. Skipped items keep their original SchoolId and Id.
            reg.Id = await _idGenerator.NextIdAsync("subjectregistration", schoolId);
            toInsert.Add(reg);
        }

        // When every item was skipped, no connection is opened and nothing is logged.
        if (toInsert.Count == 0)
            return [];

        // Single connection + transaction so the inserts are atomic and we don't
        // open one connection per row.
        using System.Data.IDbConnection connection = await _dataAccess.OpenConnectionAsync(ConnName);
        using System.Data.IDbTransaction transaction = connection.BeginTransaction();
        // Any failed insert rolls back every row in the batch. An exception from Rollback is
        // ignored so that the original exception is the one rethrown.
        try
        {
            const string sql = @"INSERT INTO subjectregistration
                                 (Id, SchoolId, ClassId, SubjectId,
                                  CategoryId, Coefficient, TotalMark, IsActive)
                             VALUES
                                 (@Id, @SchoolId, @ClassId, @SubjectId,
                                  @CategoryId, @Coefficient, @TotalMark, @IsActive);";

            foreach (SubjectRegistration reg in toInsert)
                await connection.ExecuteAsync(sql, reg, transaction);

            // Commit runs only after every row has executed on the shared connection and
            // transaction.
            transaction.Commit();
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }

        // Best-effort sync log (don't fail the caller on sync-tracker errors).
        try { await _syncTracker.LogBatchChangeAsync("subjectregistration", "INSERT", schoolId, toInsert); } catch { }

        // Returns only the rows actually inserted, each with its new Id, in input order.
        return toInsert;
    }

    // Business rule: subject and class are identity-defining — only coefficient,
    // total mark, category and active state are editable. To change subject or
    // class, delete and re-insert.
    public async Task<bool> UpdateAsync(long schoolId, SubjectRegistration reg)
    {
        if (reg is null)
            throw new ArgumentNullException(nameof(reg));

        // Only the editable columns are set, so any ClassId or SubjectId change in reg is ignored.
        // Every parameter is read from reg's properties, SchoolId after it is set from schoolId.
        reg.SchoolId = schoolId;
        const string sql = @"UPDATE subjectregistration
                    SET CategoryId  = @CategoryId,
                        Coefficient = @Coefficient,
                        TotalMark   = @TotalMark,
                        IsActive    = @IsActive
                    WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, reg, ConnName, isStoredProcedure: false);

        try { await _syncTracker.LogChangeAsync("subjectregistration", "UPDATE", schoolId, reg.Id, reg); } catch { }

        // Returns true once the statement and the logging attempt finish; an exception from the
        // save propagates instead.
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        const string sql = @"DELETE FROM subjectregistration WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(
            sql,
            new { Id = id, SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        // The DELETE sync entry carries only the id and no row data.
        try { await _syncTracker.LogChangeAsync("subjectregistration", "DELETE", schoolId, id); } catch { }

        return true;
    }

    /// <summary>
    /// COUNT(1) always returns one row, and FirstOrDefault would give 0 if none came back, so an
    /// empty result reads as false.
    /// </summary>
    public async Task<bool> ExistsAsync(long schoolId, long classId, long subjectId)
    {
        const string sql = @"SELECT COUNT(1) FROM subjectregistration
                    WHERE SchoolId  = @SchoolId
                      AND ClassId   = @ClassId
                      AND SubjectId = @SubjectId;";

        var rows = await _dataAccess.LoadDataAsync<int, dynamic>(
            sql,
            new { SchoolId = schoolId, ClassId = classId, SubjectId = subjectId },
            ConnName,
            isStoredProcedure: false);

        return rows.FirstOrDefault() > 0;
    }
}
