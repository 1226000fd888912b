/*
 * Reads and writes the subjectcategories table, with every query scoped by school, through
 * IDataAccess on the "Default" connection. Inserts take their Id from IIdGenerator for this table
 * and school rather than from the database. Every insert, update or delete is then reported to
 * ISyncTracker, and its failures are swallowed so the write itself still counts.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository implementation for subject category operations
/// </summary>
public class SubjectCategoryRepository : ISubjectCategoryRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public SubjectCategoryRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<SubjectCategory>> GetCategoriesAsync(long schoolId)
    {
        // Sorted by CategoryOrder with CategoryName breaking ties, so categories that share an
        // order value still come back in a stable alphabetical order.
        var sql = @"SELECT Id, SchoolId, CategoryName, CategoryOrder
                    FROM subjectcategories
                    WHERE SchoolId = @SchoolId
                    ORDER BY CategoryOrder, CategoryName;";

        return await _dataAccess.LoadDataAsync<SubjectCategory, dynamic>(
            sql,
            new { SchoolId = schoolId },
            ConnName);
    }

    public async Task<SubjectCategory?> GetCategoryByIdAsync(long schoolId, long categoryId)
    {
        // Filtering on SchoolId as well as Id means an Id that belongs to another school yields
        // null rather than that school's row.
        var sql = @"SELECT Id, SchoolId, CategoryName, CategoryOrder
                    FROM subjectcategories
                    WHERE Id = @Id AND SchoolId = @SchoolId;";

        var results = await _dataAccess.LoadDataAsync<SubjectCategory, dynamic>(
            sql,
            new { Id = categoryId, SchoolId = schoolId },
            ConnName);

        return results.FirstOrDefault();
    }

    public async Task<long> InsertCategoryAsync(long schoolId, SubjectCategory category)
    {
        // Overwrites SchoolId and Id on the caller's object, so after the call it holds the stored
        // values; that same object is both the SQL parameter and the sync payload.
        category.SchoolId = schoolId;
        category.Id = await _idGenerator.NextIdAsync("subjectcategories", schoolId);

        var sql = @"INSERT INTO subjectcategories (Id, SchoolId, CategoryName, CategoryOrder)
                    VALUES (@Id, @SchoolId, @CategoryName, @CategoryOrder);";

        await _dataAccess.SaveDataAsync(sql, category, ConnName);
        // Runs only after the insert returns; a failed save throws first, so nothing is logged.
        try { await _syncTracker.LogChangeAsync("subjectcategories", "INSERT", schoolId, category.Id, category); }
        catch { /* sync tracking must never fail the main operation */ }
        return category.Id;
    }

    public async Task<bool> UpdateCategoryAsync(long schoolId, SubjectCategory category)
    {
        // Taking SchoolId from the argument keeps the WHERE clause inside the caller's school,
        // whatever the object carried.
        category.SchoolId = schoolId;

        var sql = @"UPDATE subjectcategories
                    SET CategoryName = @CategoryName, CategoryOrder = @CategoryOrder
                    WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, category, ConnName);
        try { await _syncTracker.LogChangeAsync("subjectcategories", "UPDATE", schoolId, category.Id, category); }
        catch { /* sync tracking must never fail the main operation */ }
        // Returns true whether or not a row matched, since nothing returned by SaveDataAsync is
        // checked.
        return true;
    }

    public async Task<bool> DeleteCategoryAsync(long schoolId, long categoryId)
    {
        var sql = @"DELETE FROM subjectcategories WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(
            sql,
            new { Id = categoryId, SchoolId = schoolId },
            ConnName);
        // Deletes log only the key and no payload, because no row is read before deleting.
        try { await _syncTracker.LogChangeAsync("subjectcategories", "DELETE", schoolId, categoryId); }
        catch { /* sync tracking must never fail the main operation */ }
        return true;
    }

    public async Task<bool> CategoryExistsAsync(long schoolId, long categoryId)
    {
        var sql = @"SELECT COUNT(1) FROM subjectcategories WHERE Id = @Id AND SchoolId = @SchoolId;";

        var count = await _dataAccess.LoadDataAsync<int, dynamic>(
            sql,
            new { Id = categoryId, SchoolId = schoolId },
            ConnName);

        // An empty result gives FirstOrDefault's 0, so a missing row reads as false.
        return count.FirstOrDefault() > 0;
    }
}
